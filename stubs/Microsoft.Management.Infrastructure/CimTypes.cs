// Stand-in for the Microsoft.Management.Infrastructure package, whose native libmi is not to be
// had off Windows: the instance, property and method-parameter types that the modules call.
using System.Collections.Generic;

namespace Microsoft.Management.Infrastructure
{
    public enum CimType
    {
        String = 14
    }

    [System.Flags]
    public enum CimFlags : long
    {
        None = 0,
        In = 0x20000000,
        Out = 0x40000000
    }

    /// <summary>
    /// Named items; a name that is not there gives null.
    /// </summary>
    public class CimKeyedCollection<T> where T : class
    {
        private readonly Dictionary<string, T> items = new Dictionary<string, T>();

        public T this[string name] => items.TryGetValue(name, out T item) ? item : null;

        internal void Set(string name, T item) => items[name] = item;
    }

    public sealed class CimProperty
    {
        internal CimProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public sealed class CimInstance
    {
        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; } = new CimKeyedCollection<CimProperty>();
    }

    public sealed class CimMethodParameter
    {
        private CimMethodParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }

        public static CimMethodParameter Create(string name, object value, CimType type, CimFlags flags) => new CimMethodParameter(name, value);
    }

    public sealed class CimMethodParametersCollection : CimKeyedCollection<CimMethodParameter>
    {
        public void Add(CimMethodParameter parameter) => Set(parameter.Name, parameter);
    }

    public sealed class CimMethodReturnValue
    {
        internal CimMethodReturnValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public sealed class CimMethodResult
    {
        internal CimMethodResult(uint returnValue, CimMethodParametersCollection outParameters)
        {
            ReturnValue = new CimMethodReturnValue(returnValue);
            OutParameters = outParameters;
        }

        public CimMethodReturnValue ReturnValue { get; }

        public CimKeyedCollection<CimMethodParameter> OutParameters { get; }
    }
}
