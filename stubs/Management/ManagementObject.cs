// Stand-in for System.Management's ManagementObject: a WMI instance's properties by name.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }

        // Nothing native is held here; the real class releases its WMI handles.
        public void Dispose()
        {
        }
    }
}
