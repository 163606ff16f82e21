/*
 * Describes one network endpoint together with adapter details such as mask, gateway, MAC address
 * and DNS suffix, and renders a compact type:address:gateway key.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Midanix.Plus.Models.Core
{
    public class EndPointEx
    {
        public EndPointEx()
        {

        }

        public EndPointEx(string ip)
        {
            if (string.IsNullOrEmpty(ip))
            {
                throw new ArgumentNullException(nameof(ip));
            }

            var ipAddress = IPAddress.Parse(ip);
            // A bare IP string is paired with the fixed port 55255; IPAddress.Parse throws
            // FormatException on malformed text.
            this.IpEndPoint = new IPEndPoint(ipAddress, 55255);
        }

        public EndPointEx(IPEndPoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            this.IpEndPoint = endpoint;
        }

        public bool IsWorking { get; set; }

        public NetworkType Type { get; set; }

        public string Name { get; set; }

        public IPEndPoint IpEndPoint { get; set; }

        public IPAddress Mask { get; set; }

        public IPAddress Gateway { get; set; }

        public PhysicalAddress PhysicalAddress { get; set; }

        public string DnsSuffix { get; set; }

        [System.Diagnostics.DebuggerStepThrough]
        public override string ToString()
        {
            // Writes the enum's numeric value; IpEndPoint must be set or this throws, and a null
            // Gateway prints as empty text.
            return $"{((int)this.Type)}:{this.IpEndPoint.Address}:{this.Gateway}";
        }

    }
}
