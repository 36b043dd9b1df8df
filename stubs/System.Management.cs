// Stand-in for WMI (System.Management), a Windows service that Mono does not implement.
// Only what MainForm.GetNetworkConfig calls: the class Win32_NetworkAdapterConfiguration,
// read from System.Net.NetworkInformation, one object per network adapter but loopback.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class ManagementClass
    {
        private string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            if (className != "Win32_NetworkAdapterConfiguration")
            {
                // This stub throws NotSupportedException for any class name other than
                // Win32_NetworkAdapterConfiguration, unlike WMI, which returns the instances of
                // the class it is asked for.
                throw new NotSupportedException(className);
            }
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                IPInterfaceProperties props = nic.GetIPProperties();
                UnicastIPAddressInformation[] ips = props.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
                string[] gateways = props.GatewayAddresses
                    .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(g => g.Address.ToString()).ToArray();
                ManagementObject mo = new ManagementObject();
                mo.properties["IPEnabled"] = nic.OperationalStatus == OperationalStatus.Up && ips.Length > 0;
                mo.properties["IPAddress"] = ips.Length > 0 ? ips.Select(a => a.Address.ToString()).ToArray() : null;
                mo.properties["IPSubnet"] = ips.Length > 0 ? ips.Select(a => a.IPv4Mask == null ? "" : a.IPv4Mask.ToString()).ToArray() : null;
                mo.properties["DefaultIPGateway"] = gateways.Length > 0 ? gateways : null;
                list.Add(mo);
            }
            return new ManagementObjectCollection(list);
        }
    }

    public class ManagementObject
    {
        // WMI property names are not case-sensitive
        internal Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property that was never set throws KeyNotFoundException in this stub, where
            // System.Management throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> list)
        {
            items = list;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
