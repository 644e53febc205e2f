// Stand-in for WMI's System.Management (which Mono leaves unimplemented), for the one query BeaconReceiver
// makes: "select * from Win32_NetworkAdapterConfiguration where IPEnabled = True". It answers from this
// machine's adapters that are not down and have IPv4: "IPAddress" and "IPSubnet" as string arrays of their IPv4
// addresses and masks (loopback included: in a network namespace of its own it is the only adapter).
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    internal class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException.
            get { return properties[propertyName]; }
        }

        internal ManagementObject(UnicastIPAddressInformation[] addresses)
        {
            properties["IPAddress"] = addresses.Select(a => a.Address.ToString()).ToArray();
            // IPSubnet[i] is the mask of IPAddress[i]: both come from the same array in the same
            // order.
            properties["IPSubnet"] = addresses.Select(a => a.IPv4Mask.ToString()).ToArray();
        }
    }

    internal class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public IEnumerable<ManagementObject> Get()
        {
            List<ManagementObject> adapters = new List<ManagementObject>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // IPv4 only; IPv6 addresses are left out of both arrays.
                UnicastIPAddressInformation[] addresses = adapter.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
                // Adapters that are down or have no IPv4 address are skipped; loopback stays.
                if (adapter.OperationalStatus != OperationalStatus.Down && addresses.Length > 0)
                    adapters.Add(new ManagementObject(addresses));
            }
            return adapters;
        }
    }
}
