// Stand-in for System.Management (WMI), a part of the Windows host that Mono does not implement;
// compiled into SyncUpdateService.exe in place of the framework assembly. Only the members that
// 018 calls. It answers as a Windows machine whose WMI has no such class: asking a class for its
// instances throws a ManagementException saying "Not found".
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string _path;

        public ManagementClass(string path)
        {
            _path = path;
        }

        public IEnumerable<ManagementObject> GetInstances()
        {
            throw new ManagementException("Not found: WMI class " + _path);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One WMI instance; with no classes there are none, and no properties to read.
    /// </summary>
    public class ManagementObject
    {
        public object this[string propertyName] => throw new ManagementException("Not found: property " + propertyName);
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
