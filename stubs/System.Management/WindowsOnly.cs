// Stand-in for the System.Management package: the searcher types that only part 005's
// Windows-only path names. Off Windows they throw PlatformNotSupportedException, as the real
// package does here.
using System.Collections;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) => throw new PlatformNotSupportedException();
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) => throw new PlatformNotSupportedException();
    }

    public class ManagementBaseObject
    {
        public object this[string propertyName] => throw new PlatformNotSupportedException();
    }

    public class ManagementObject : ManagementBaseObject
    {
        public object InvokeMethod(string methodName, object[] args) => throw new PlatformNotSupportedException();
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        public IEnumerator GetEnumerator() => throw new PlatformNotSupportedException();

        public void Dispose() => throw new PlatformNotSupportedException();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) => throw new PlatformNotSupportedException();

        public ManagementObjectCollection Get() => throw new PlatformNotSupportedException();

        public void Dispose() => throw new PlatformNotSupportedException();
    }
}
