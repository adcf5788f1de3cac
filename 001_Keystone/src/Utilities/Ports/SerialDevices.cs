/*
 * Lists the serial ports that WMI reports through the Win32_SerialPort class, one "deviceid: name"
 * string per port. The class, the instance collection and each returned object are disposed as
 * soon as they are used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Management;

namespace Keystone.Utilities.Ports
{
    [ExcludeFromCodeCoverage]
    public static class SerialDevices
    {
        public static List<string> SerialDeviceList()
        {
            List<string> lst = new List<string>();
            using ( ManagementClass cls = new ManagementClass( "Win32_SerialPort" ) )
            using ( ManagementObjectCollection coll = cls.GetInstances() )
            {
                foreach ( ManagementObject obj in coll )
                {
                    using ( obj )
                    {
                        lst.Add( String.Format( "{0}: {1}", obj["deviceid"], obj["name"] ) );
                    }
                }
            }
            return lst;
        }
    }
}
