using System;

namespace CytaTro.Utils
{
    /// <summary>
    /// Marks a property whose value is replaced by <see cref="LogValue"/> before the object is
    /// logged.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OverwriteValueAttribute : Attribute
    {
        public OverwriteValueAttribute(object logValue)
        {
            LogValue = logValue;
        }

        public object LogValue { get; }
    }
}
