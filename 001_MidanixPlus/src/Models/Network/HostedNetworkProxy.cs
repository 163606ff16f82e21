/*
 * Forwards hosted network calls to a WCF service through the channel that ClientBase builds from
 * the given binding and address. Each method first checks IsEnabled, and when it is false no call
 * reaches the service and a fallback value comes back. Each method catches any exception from the
 * channel itself, so callers see null, false or Unavailable instead of a fault, and nothing is
 * rethrown.
 */
using System;
using System.Net;
using NLog;
using Midanix.Plus.Foundation.HostedNetwork;
using Midanix.Plus.Foundation.Native;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Midanix.Plus.Models.Network
{
    class HostedNetworkProxy : ClientBase<IHostedNetworkService>, IHostedNetworkService
    {
        public HostedNetworkProxy(Binding binding, EndpointAddress address) : base(binding, address) { }

        /// <summary>
        /// IsEnabled starts false, so every method returns its fallback value until a caller sets
        /// it to true.
        /// </summary>
        public bool IsEnabled { get; set; }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public string GetHostedNetworkName()
        {
            try
            {
                // A null result looks the same whether the proxy is disabled, the call failed, or
                // the service itself returned null.
                return IsEnabled ? Channel.GetHostedNetworkName() : null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "GetHostedNetworkName: Caught unexpected exception");
                return null;
            }
        }

        /// <summary>
        /// Setters return nothing, so a caller cannot tell whether the name was applied, skipped
        /// because the proxy is disabled, or failed and was only logged.
        /// </summary>
        public void SetHostedNetworkName(string name)
        {
            try
            {
                if (IsEnabled)
                {
                    Channel.SetHostedNetworkName(name);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "SetHostedNetworkName: Caught unexpected exception");
            }
        }

        public string GetHostedNetworkKey()
        {
            try
            {
                return IsEnabled ? Channel.GetHostedNetworkKey() : null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "GetHostedNetworkKey: Caught unexpected exception");
                return null;
            }
        }

        public void SetHostedNetworkKey(string key)
        {
            try
            {
                if (IsEnabled)
                {
                    Channel.SetHostedNetworkKey(key);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "SetHostedNetworkKey: Caught unexpected exception");
            }
        }

        public string GetHostedNetworkAuthAlgorithm()
        {
            try
            {
                return IsEnabled ? Channel.GetHostedNetworkAuthAlgorithm() : null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "GetHostedNetworkAuthAlgorithm: Caught unexpected exception");
                return null;
            }
        }

        public NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            try
            {
                // Unlike the other methods, this catch logs nothing, so a failed status query and
                // a disabled proxy both yield Unavailable with no trace.
                return IsEnabled ? Channel.GetHostedNetworkStatus() : NativeMethods.WlanHostedNetworkState.Unavailable;
            }
            catch
            {
                return NativeMethods.WlanHostedNetworkState.Unavailable;
            }
        }

        public bool StartHostedNetwork()
        {
            try
            {
                Logger.Info("begin to StartHostedNetwork");
                // The && short-circuits, so with IsEnabled false Channel is never touched and rc
                // is false; the next log line then reports false just as for a failed start.
                var rc = IsEnabled && Channel.StartHostedNetwork();
                Logger.Info("StartHostedNetwork result: " + (rc ? "true" : "false"));
                return rc;
            }
            catch (Exception e)
            {
                Logger.Error(e, "StartHostedNetwork: Caught unexpected exception");
                return false;
            }
        }

        public bool StopHostedNetwork()
        {
            try
            {
                Logger.Info("begin to StopHostedNetwork");
                // Same short-circuit as StartHostedNetwork: when disabled, the log shows false
                // without any call to the service.
                var rc = IsEnabled && Channel.StopHostedNetwork();
                Logger.Info("StopHostedNetwork result: " + (rc ? "true" : "false"));
                return rc;
            }
            catch (Exception e)
            {
                Logger.Error(e, "StopHostedNetwork: Caught unexpected exception");
                return false;
            }
        }

        public void SetIPAddress(IPAddress ipAddress, IPAddress mask)
        {
            try
            {
                if (IsEnabled)
                {
                    // The address and mask go to the service unchanged; when disabled the call
                    // does nothing and writes no log entry.
                    Channel.SetIPAddress(ipAddress, mask);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "SetIPAddress: Caught unexpected exception");
            }
        }
    }
}
