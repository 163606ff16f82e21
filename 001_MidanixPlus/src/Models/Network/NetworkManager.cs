using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

using CommonServiceLocator;
using Midanix.Plus.Models.Metrics;

namespace Midanix.Plus.Models.Network
{
    /// <summary>
    /// The PC's network state and the hotspot started through the hotspot service.
    /// </summary>
    public sealed class NetworkManager : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static NetworkManager Instance { get; } = new NetworkManager();

        private NetworkManager()
        {
        }

        public bool HasEthernetNetworkConnected => HasInterface(true,
            NetworkInterfaceType.Ethernet, NetworkInterfaceType.GigabitEthernet, NetworkInterfaceType.FastEthernetT);

        public bool HasWirelessNetworkConnected => HasInterface(true, NetworkInterfaceType.Wireless80211);

        public bool HasWirelessAdapter => HasInterface(false, NetworkInterfaceType.Wireless80211);

        /// <summary>
        /// Null until a start of the hotspot has finished.
        /// </summary>
        public bool? IsHotspotStarted { get; private set; }

        public NetworkManagerStatus NetworkManagerStatus
        {
            get
            {
                if (HasEthernetNetworkConnected || HasWirelessNetworkConnected)
                    return NetworkManagerStatus.HasConnection;
                if (!HasWirelessAdapter)
                    return NetworkManagerStatus.NoAdapter;
                if (IsHotspotStarted.HasValue)
                    return IsHotspotStarted.Value ? NetworkManagerStatus.SoftAPSuccess : NetworkManagerStatus.SoftAPFailed;
                return NetworkManagerStatus.NoConnection;
            }
        }

        /// <summary>
        /// Starts the hotspot in the background; a start that takes longer than timeoutMs counts
        /// as failed. The result is reported to metrics.
        /// </summary>
        public void StartHostedNetwork(string ssid, string key, int timeoutMs)
        {
            IsHotspotStarted = null;
            Task.Run(() =>
            {
                try
                {
                    IsHotspotStarted = Task.Run(() =>
                    {
                        // The calls reach the hotspot service only once it has answered.
                        HostedNetworkHelper.IsHostedNetworkAvailable = true;
                        HostedNetworkHelper.IsHostedNetworkAvailable = HostedNetworkHelper.HostedNetworkAuthentication != null;
                        HostedNetworkHelper.HostedNetworkSSID = ssid;
                        HostedNetworkHelper.HostedNetworkPresharedKey = key;
                        HostedNetworkHelper.StartHostedNetwork();
                    }).Wait(timeoutMs) && HostedNetworkHelper.IsHostedNetworkStarted;
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Starting the hotspot failed");
                    IsHotspotStarted = false;
                }
                ServiceLocator.Current.GetInstance<MetricManager>().ReportCreateSoftAp(IsHotspotStarted);
            });
        }

        /// <summary>
        /// Stops a started hotspot and closes the service connection.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (HostedNetworkHelper.IsHostedNetworkStarted)
                {
                    HostedNetworkHelper.StopHostedNetwork();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Stopping the hotspot failed");
            }
            HostedNetworkHelper.Close();
        }

        /// <summary>
        /// One look at the adapters for any of the types.
        /// </summary>
        private static bool HasInterface(bool connected, params NetworkInterfaceType[] types)
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => types.Contains(n.NetworkInterfaceType)
                && (!connected || n.OperationalStatus == OperationalStatus.Up));
        }
    }
}
