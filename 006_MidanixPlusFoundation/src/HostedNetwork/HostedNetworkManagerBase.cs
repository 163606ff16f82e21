/*
 * The abstract base a soft-AP implementation derives from. Its operations match those of
 * IHostedNetworkService one for one, plus an allowed flag and Dispose.
 */
using System;
using System.Net;
using Midanix.Plus.Foundation.Native;

namespace Midanix.Plus.Foundation.HostedNetwork
{
    /// <summary>
    /// What the hotspot service needs from a soft AP implementation.
    /// </summary>
    public abstract class HostedNetworkManagerBase : IDisposable
    {
        /// <summary>
        /// The property is virtual with a protected setter, so a subclass either sets it or
        /// overrides the getter. Until then it is false.
        /// </summary>
        public virtual bool IsHostedNetworkAllowed { get; protected set; }

        public abstract string GetHostedNetworkName();

        public abstract void SetHostedNetworkName(string name);

        public abstract string GetHostedNetworkKey();

        public abstract void SetHostedNetworkKey(string key);

        public abstract string GetHostedNetworkAuthAlgorithm();

        public abstract NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus();

        /// <summary>
        /// Start and Stop report their outcome as a bool.
        /// </summary>
        public abstract bool StartHostedNetwork();

        public abstract bool StopHostedNetwork();

        public abstract void SetIPAddress(IPAddress ipAddress, IPAddress mask);

        /// <summary>
        /// Abstract, so each implementation supplies its own cleanup.
        /// </summary>
        public abstract void Dispose();
    }
}
