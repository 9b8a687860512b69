/*
 * Collects the IPv4 and IPv6 unicast addresses of network interfaces of one type that are up, and
 * decides whether a destination name or address points at this machine. The second method first
 * resolves the destination through DNS and checks for loopback or the host's own addresses. If
 * resolution throws or finds no match, it falls back to comparing the text against a
 * caller-supplied address list, such as the one the first method returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace CytaTro.Server.DraroTec.Helper
{
    public abstract class NetworkHelper
    {
        public static List<string> GetLocalIPv4(NetworkInterfaceType type)
        {
            var ipAddrList = new List<string>();
            var activeInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType == type && x.OperationalStatus == OperationalStatus.Up);

            // With no matching interface up, an empty list is returned.
            if (activeInterfaces == null || activeInterfaces.Count() <= 0)
                return ipAddrList;

            foreach (var item in activeInterfaces)
            {
                // Both address families are kept, so the list can hold IPv6 entries despite the
                // method's name.
                var allipOnIfaceCollection = item.GetIPProperties().UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork || x.Address.AddressFamily == AddressFamily.InterNetworkV6);
                ipAddrList.AddRange(allipOnIfaceCollection.Select(x => x.Address.ToString()));
            }
            return ipAddrList;
        }

        public static bool DestinationIsLocalhost(List<string> ipCollectionFromNics, string destinationIpOrHost)
        {
            try
            {
                if (destinationIpOrHost == "localhost")
                    destinationIpOrHost = "127.0.0.1";

                var IPsOfDestination = Dns.GetHostAddresses(destinationIpOrHost);
                var myIPs = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (var item in IPsOfDestination)
                {
                    if (IPAddress.IsLoopback(item))
                        return true;
                    if (myIPs.Contains(item))
                        return true;
                }
            }
            catch { }
            // Reached when no resolved address matched or DNS threw; the comparison ignores case.
            return ipCollectionFromNics.Contains(destinationIpOrHost, StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
