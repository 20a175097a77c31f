/*
 * Reads network identity from the machine's network interfaces through
 * System.Net.NetworkInformation. It picks a primary MAC address by ranking Ethernet and wireless
 * adapters, and a primary IPv4 address from an interface that has a gateway. It builds a hardware
 * key by hashing the sorted Ethernet MAC addresses, using wireless ones only when no Ethernet
 * adapter exists. A configured value can replace that key.
 */
using System;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.ServiceStack;
using Hyena;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.Addins;
using System.Net.Sockets;
using System.Text;

namespace TorroRen.NetworkInfo
{
    public class SystemNetNetworkInfoManager : INetworkInfoManager
    {
        public string GetPrimaryMacAddress()
        {
            // If the network interfaces has multiple items then the faster
            // item is the one that should be always taken
            NetworkInterface[] networkInterfaces =  NetworkInterface.GetAllNetworkInterfaces();
            // Adapters of these two types are kept whatever their status; the sort below decides
            // which one wins.
            List<NetworkInterface> connectedInterfaces = new List<NetworkInterface>();
            foreach (NetworkInterface ni in networkInterfaces)
            {
                if ((ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
                    (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                {
                    connectedInterfaces.Add(ni);
                }
            }

            // Callers get a NotSupportedException, not an empty string, when there is no Ethernet
            // or wireless adapter.
            if (connectedInterfaces.Count == 0)
                throw new System.NotSupportedException("No network interfaces found");
            
            // Order is Up adapters first, then higher Speed, then Id in descending order; of two
            // Up adapters at 1000000000 and 100000000 bits per second, the faster becomes element
            // 0.
            connectedInterfaces.Sort(delegate(NetworkInterface x, NetworkInterface y)
            {
                bool xUp = x.OperationalStatus == OperationalStatus.Up;
                bool yUp = y.OperationalStatus == OperationalStatus.Up;
                if (xUp != yUp)
                    return yUp.CompareTo(xUp);

                if (y.Speed.CompareTo(x.Speed) == 0)
                    return y.Id.CompareTo(x.Id);

                return y.Speed.CompareTo(x.Speed);
            });

            // Convert mac in string, hyphen-hexa-separated
            return ConvertPhysicalAddressToString(connectedInterfaces[0].GetPhysicalAddress());
        }

        public List<string> GetAllPhysicalMacAddresses()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            List<string> macAddresses = new List<string>();
            // Status is not checked, so an Ethernet adapter that is down still contributes its
            // address.
            foreach (NetworkInterface ni in networkInterfaces.Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
            {
                macAddresses.Add(ConvertPhysicalAddressToString(ni.GetPhysicalAddress()));
            }

            // Wireless adapters are used only when no Ethernet one exists; with neither, the list
            // is empty.
            if (macAddresses.Any() == false)
            {
                foreach (NetworkInterface ni in networkInterfaces.Where(
                    x => x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                {
                    macAddresses.Add(ConvertPhysicalAddressToString(ni.GetPhysicalAddress()));
                }
            }

            return macAddresses;
        }

        public string GetPrimaryIPAddress()
        {
            // If any interface is Up, only Up interfaces are searched; otherwise all are, so a
            // machine whose links are all down can still report an address.
            var interfaces =
                NetworkInterface.GetAllNetworkInterfaces().Any(
                    x => x.OperationalStatus == OperationalStatus.Up)
                    ? NetworkInterface.GetAllNetworkInterfaces().Where(
                        x => x.OperationalStatus == OperationalStatus.Up)
                    : NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface oInterface in interfaces)
            {
                GatewayIPAddressInformationCollection gatewayInformation =
                    oInterface.GetIPProperties().GatewayAddresses;

                // Interfaces with no gateway address are skipped, as are types other than Ethernet
                // and wireless.
                if (gatewayInformation.FirstOrDefault() != null)
                {
                    if ((oInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
                        (oInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                    {
                        foreach (UnicastIPAddressInformation oInfo in oInterface.GetIPProperties().UnicastAddresses)
                        {
                            // The first IPv4 address of the first matching interface is returned;
                            // IPv6 addresses are passed over.
                            if (oInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                return oInfo.Address.ToString();
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }

        private string ConvertPhysicalAddressToString(PhysicalAddress macAddress)
        {
            // BitConverter gives uppercase hex byte pairs joined by hyphens, such as
            // 00-1A-2B-3C-4D-5E.
            return BitConverter.ToString(macAddress.GetAddressBytes());
        }

        public string GetHardwareKey()
        {
            var primaryMACAddresses = GetAllPhysicalMacAddresses();
            // Sorting makes the key independent of adapter enumeration order; each address is then
            // lowercased and appended with no separator between addresses.
            primaryMACAddresses.Sort();
            StringBuilder macAddressListBuilder = new StringBuilder();

            foreach (var macAddress in primaryMACAddresses)
            {
                macAddressListBuilder.Append(macAddress.ToLower());
            }

            var macListMd5 = CryptoUtil.Md5Encode(macAddressListBuilder.ToString());

            string customHardwareKey = ServiceManager.ConfigurationService.GetValue("TorroRen.Network",
               "NetworkService.CustomMetadata", string.Empty);
            // A non-empty NetworkService.CustomMetadata setting replaces the computed hash
            // entirely.
            if (string.IsNullOrEmpty(customHardwareKey) == false)
            {
                macListMd5 = customHardwareKey;
            }

            return macListMd5;
        }
    }

}
