/*
 * Represents the machine running the app as a Device whose identity, OS, versions and type are
 * read live from Configuration rather than stored. Its storage sizes report the drive holding the
 * configured default folder, and it keeps a snapshot of usable IPv4 adapters that is rebuilt on
 * construction and whenever the system reports an address change. Configuration user-info changes
 * and address changes are both forwarded as DeviceInfoChanged with null event args.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using NLog;
using Midanix.Plus.Models.Setting;
using GalaSoft.MvvmLight.Ioc;
using Midanix.Plus.Models.Network;
using Midanix.Plus.Util;

namespace Midanix.Plus.Models.Core
{
    public class LocalDevice : Device
    {
        private readonly Configuration config;

        [PreferredConstructor]

        public LocalDevice(Configuration config)
        {
            // A new 32-digit hex GUID per instance, so each run gets a different RunToken while ID
            // comes from configuration.
            RunToken = Guid.NewGuid().ToString("N");
            this.config = config;

            this.config.UserInfoChanged += (sender, args) =>
            {
                DeviceInfoChanged?.Invoke(this, null);
            };

            // The snapshot is refreshed before DeviceInfoChanged is raised, so handlers already
            // see the new IpEndPointExs.
            NetworkChange.NetworkAddressChanged += (sender, args) =>
            {
                RefreshNetworkInformation();
                DeviceInfoChanged?.Invoke(this, null);
            };

            // Runs once here so IpEndPointExs is populated before any address change occurs.
            RefreshNetworkInformation();
        }

        public override string ID
        {
            get { return config.ID; }
        }

        public override string UserName
        {
            get { return config.Name; }
        }

        public override long MemoryAvailableSize
        {
            // Reports free disk space on the drive holding DefaultDir: GetPathRoot turns
            // C:\Users\x into C:\, which is matched against each drive's root.
            get { return GetAvaliableFreeSpace(Path.GetPathRoot(config.DefaultDir)); }
        }

        public override long MemoryTotalSize
        {
            get { return GetTotalSpace(Path.GetPathRoot(config.DefaultDir)); }
        }

        private static long GetAvaliableFreeSpace(string driveName)
        {
            try
            {
                var drives = DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    // Drives that are not ready are skipped; no match or any exception gives 0.
                    if (drive.IsReady && Path.GetPathRoot(drive.Name) == driveName)
                    {
                        return drive.TotalFreeSpace;
                    }
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Same drive lookup as the free-space helper, returning the drive's total capacity
        /// instead.
        /// </summary>
        private static long GetTotalSpace(string driveName)
        {
            try
            {
                var drives = DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    if (drive.IsReady && Path.GetPathRoot(drive.Name) == driveName)
                    {
                        return drive.TotalSize;
                    }
                }
            }
            catch { }

            return 0;
        }

        public IEnumerable<EndPointEx> _IpEndPointExs = null;
        public IEnumerable<EndPointEx> IpEndPointExs
        {
            get { return _IpEndPointExs; }
        }

        /// <summary>
        /// Rebuilds the adapter list from scratch: only adapters that are up and are Ethernet or
        /// Wi-Fi qualify, and those whose description mentions bluetooth, vmware or cisco in any
        /// letter case are skipped.
        /// </summary>
        void RefreshNetworkInformation()
        {
            var iplist = new List<EndPointEx>();
            try
            {

                var adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var adapter in adapters.Where(i => i.OperationalStatus == OperationalStatus.Up)
                                                .Where(a=>a.NetworkInterfaceType == NetworkInterfaceType.Ethernet || a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                {
                    // get discription
                    var desc = adapter.Description;
                    if (!string.IsNullOrEmpty(desc) && (desc.ToLowerInvariant().Contains("bluetooth") || desc.ToLowerInvariant().Contains("vmware")
                                || desc.ToLowerInvariant().Contains("cisco")))
                        continue;

                    IPInterfaceProperties localAddresses = adapter.GetIPProperties();
                    IPAddress ip = null;
                    IPAddress gateway = null;
                    IPAddress ipmask = null;

                    // Takes only the first IPv4 unicast address and its mask; further addresses on
                    // the same adapter are ignored.
                    foreach (var ipItem in localAddresses?.UnicastAddresses?.Where(a
                        => a.Address?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    {
                        ip = ipItem.Address;
                        ipmask = ipItem.IPv4Mask;
                        break;
                    }

                    // Adapters with no IPv4 address, or whose address text starts with 169, are
                    // left out.
                    if (ip == null || ip.ToString().StartsWith("169"))
                        continue;

                    var gatewayAddrs = localAddresses?.GatewayAddresses;
                    if (gatewayAddrs != null)
                    {
                        // Only the first gateway is kept; with none, Gateway stays null.
                        foreach (var gatewayAddr in gatewayAddrs)
                        {
                            gateway = gatewayAddr.Address;
                            break;
                        }
                    }

                    // Port is set to 0; the type is Wireless for Wi-Fi adapters and Ethernet
                    // otherwise.
                    var ipEx = new EndPointEx
                    {
                        Name = desc,
                        IsWorking = true,
                        Type = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? NetworkType.Wireless : NetworkType.Ethernet,
                        IpEndPoint = new IPEndPoint(ip, 0),
                        Gateway = gateway,
                        Mask = ipmask,
                        PhysicalAddress = adapter.GetPhysicalAddress(),
                        DnsSuffix = localAddresses?.DnsSuffix

                    };

                    iplist.Add(ipEx);
                }
            }
            catch { }

            // Any exception is swallowed, so the snapshot keeps whatever adapters were added
            // before it; entries are ordered by descending NetworkType value and ToList fixes the
            // result.
            _IpEndPointExs = iplist.OrderByDescending(e => e.Type).ToList();
        }

        public override OS OS
        {
            get { return config.HostedOS; }
        }

        /// <summary>
        /// OSVersion and AppVersion both return config.Version.
        /// </summary>
        public override Version OSVersion
        {
            get { return config.Version; }
        }

        public override DeviceType Type
        {
            get { return config.HostedDeviceType; }
        }

        public override Version AppVersion
        {
            get { return config.Version; }
        }

        /// <summary>
        /// A null hotspot status from NetworkManager counts as off.
        /// </summary>
        public bool IsHotspotOn => NetworkManager.Instance.IsHotspotStarted ?? false;

        /// <summary>
        /// The CTHS_ prefix plus the default device name while the hotspot is on, and null
        /// otherwise.
        /// </summary>
        public string HotspotName => IsHotspotOn ? $"CTHS_{DeviceNameHelper.DeviceDefaultName}" : null;

        public event EventHandler DeviceInfoChanged;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
