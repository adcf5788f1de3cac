// Stand-in for System.Management's ManagementObjectCollection: the instances of one WMI class.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        // Nothing native is held here; the real class releases its WMI handles.
        public void Dispose()
        {
        }
    }
}
