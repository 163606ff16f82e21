/*
 * A WCF service contract. None of its operations is one-way, so even the void ones make the caller
 * wait for the service's reply.
 */
using System.Net;
using System.ServiceModel;
using Midanix.Plus.Foundation.Native;

namespace Midanix.Plus.Foundation.HostedNetwork
{
    /// <summary>
    /// The contract between the app and the hotspot service over the named pipe.
    /// </summary>
    [ServiceContract]
    public interface IHostedNetworkService
    {
        /// <summary>
        /// The operation names mirror HostedNetworkManagerBase, so the service side can forward
        /// each call to a manager of that type.
        /// </summary>
        [OperationContract]
        string GetHostedNetworkName();

        [OperationContract]
        void SetHostedNetworkName(string name);

        [OperationContract]
        string GetHostedNetworkKey();

        [OperationContract]
        void SetHostedNetworkKey(string key);

        [OperationContract]
        string GetHostedNetworkAuthAlgorithm();

        [OperationContract]
        NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus();

        [OperationContract]
        bool StartHostedNetwork();

        [OperationContract]
        bool StopHostedNetwork();

        [OperationContract]
        void SetIPAddress(IPAddress ipAddress, IPAddress mask);
    }
}
