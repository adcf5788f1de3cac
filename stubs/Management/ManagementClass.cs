// Stand-in for System.Management's ManagementClass: WMI exists only on Windows. It answers
// Win32_SerialPort from the ports that SerialPort.GetPortNames reports, and no other class.
using System.Collections.Generic;
using System.IO.Ports;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        public ManagementClass(string className)
        {
            _className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (_className != "Win32_SerialPort")
                throw new NotSupportedException("Only Win32_SerialPort is answered here: " + _className);
            List<ManagementObject> objects = new List<ManagementObject>();
            foreach (string port in SerialPort.GetPortNames())
            {
                objects.Add(new ManagementObject(new Dictionary<string, object>
                {
                    { "deviceid", port },
                    { "name", "Serial port (" + port + ")" }
                }));
            }
            return new ManagementObjectCollection(objects);
        }

        // Nothing native is held here; the real class releases its WMI handles.
        public void Dispose()
        {
        }
    }
}
