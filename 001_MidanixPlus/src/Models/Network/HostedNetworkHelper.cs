/*
 * Gives the rest of the program static access to a hosted network service reached over a local
 * named pipe, through one shared WCF client proxy. The proxy is created on first use through
 * ServiceProxy, and InitializeClient replaces it whenever its channel faults, so callers never
 * hold the proxy themselves. IsHostedNetworkStarted is tracked here rather than asked of the
 * service: it is set from the result of StartHostedNetwork and cleared by StopHostedNetwork.
 */
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Midanix.Plus.Models.Network
{
    // 提供熱點服務(HostedNetwork Service)的外觀(Facade)，用來簡化操作。
    public static class HostedNetworkHelper
    {
        private static readonly Binding Binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
        private static readonly EndpointAddress Address = new EndpointAddress(
            "net.pipe://localhost/Midanix+/Service/HostedNetworkService");

        private static HostedNetworkProxy proxy;

        // 是否發現電腦支援此項技術
        public static bool IsHostedNetworkAvailable
        {
            get { return ServiceProxy.IsEnabled; }
            set { ServiceProxy.IsEnabled = value; }
        }

        private static HostedNetworkProxy ServiceProxy
        {
            get
            {
                if (proxy == null)
                {
                    InitializeClient();
                }

                return proxy;
            }
        }

        private static void InitializeClient()
        {
            if (proxy != null)
            {
                proxy.Abort();
            }

            // The initializer reads the old proxy before the field is reassigned, so IsEnabled
            // carries over from the aborted proxy; on first creation it is false.
            proxy = new HostedNetworkProxy(Binding, Address) { IsEnabled = proxy?.IsEnabled ?? false };
            // Each new proxy subscribes to its own channel's Faulted event, so a fault rebuilds
            // the client and the next call goes through the new one.
            proxy.InnerChannel.Faulted += (sender, args) => InitializeClient();
        }

        public static string HostedNetworkSSID
        {
            get { return ServiceProxy.GetHostedNetworkName(); }
            set { ServiceProxy.SetHostedNetworkName(value); }
        }

        public static string HostedNetworkPresharedKey
        {
            get { return ServiceProxy.GetHostedNetworkKey(); }
            set { ServiceProxy.SetHostedNetworkKey(value); }
        }

        public static string HostedNetworkAuthentication
        {
            get { return ServiceProxy.GetHostedNetworkAuthAlgorithm(); }
        }

        // 是否已經打開
        public static bool IsHostedNetworkStarted { get; set; }

        /// <summary>
        /// 打开 hostednetwork 功能
        /// </summary>
        public static void StartHostedNetwork()
        {            
            IsHostedNetworkStarted = ServiceProxy.StartHostedNetwork();
        }

        /// <summary>
        /// 关掉 hostednetwork 功能
        /// </summary>
        public static void StopHostedNetwork()
        {
            ServiceProxy.StopHostedNetwork();
            // The flag is cleared only after the stop call returns; if that call throws, the flag
            // keeps its old value.
            IsHostedNetworkStarted = false;
        }

        /// <summary>
        /// restart hostednetwork
        /// </summary>
        public static void RestartHostedNetwork()
        {
            StopHostedNetwork();

            StartHostedNetwork();
        }

        public static void SetIPAddress(IPAddress ip, IPAddress mask)
        {
            ServiceProxy.SetIPAddress(ip, mask);
        }

        public static void Close()
        {
            try
            {
                ServiceProxy.Close();
            }
            catch
            {
                // Close can throw, for example on a faulted channel; Abort then tears the channel
                // down without the graceful shutdown.
                ServiceProxy.Abort();
            }
        }
    }
}
