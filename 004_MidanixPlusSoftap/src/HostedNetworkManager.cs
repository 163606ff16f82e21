/*
 * Runs a soft access point through a Wi-Fi Direct advertisement publisher that acts as autonomous
 * group owner with legacy settings, so ordinary Wi-Fi clients can join using an SSID and
 * passphrase. The name and key are kept on the advertisement's legacy settings and are checked by
 * ASCII byte count before being stored. StartHostedNetwork and StopHostedNetwork drive the
 * publisher. Its StatusChanged handler records the last successful status and sets an auto-reset
 * event, which StartHostedNetwork waits on. Status queries translate that recorded status into the
 * native hosted network states.
 */
namespace Midanix.Plus.Softap
{
    using System;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Windows.Devices.WiFiDirect;
    using Midanix.Plus.Foundation;
    using Midanix.Plus.Foundation.HostedNetwork;
    using Midanix.Plus.Foundation.Native;

    public class HostedNetworkManager : HostedNetworkManagerBase
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly WiFiDirectAdvertisementPublisher publisher;
        /// <summary>
        /// Last status reported by StatusChanged. It is null before any event and after an event
        /// that carried an error.
        /// </summary>
        private WiFiDirectAdvertisementPublisherStatus? status;
        /// <summary>
        /// Set by the StatusChanged handler; a successful WaitOne clears it again automatically.
        /// </summary>
        private readonly AutoResetEvent signal;
        /// <summary>
        /// Copies of the SSID and key taken at the last start, compared with the advertisement to
        /// decide whether a running publisher must be restarted.
        /// </summary>
        private string ssid;
        private string presharedKey;

        public HostedNetworkManager()
        {
            this.signal = new AutoResetEvent(false);
            this.publisher = new WiFiDirectAdvertisementPublisher();
            // Autonomous group owner plus legacy settings let non-Wi-Fi-Direct clients connect,
            // which is what the legacy SSID and passphrase below configure.
            this.publisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
            this.publisher.Advertisement.LegacySettings.IsEnabled = true;
            // Each event overwrites status and then signals, so a waiter that wakes sees the
            // status of the event that woke it.
            this.publisher.StatusChanged += (WiFiDirectAdvertisementPublisher sender, WiFiDirectAdvertisementPublisherStatusChangedEventArgs args) =>
            {
                if (args.Error == WiFiDirectError.Success)
                {
                    this.status = args.Status;
                }
                else
                {
                    this.status = null;
                }

                this.signal.Set();
            };
        }

        public override void Dispose()
        {
            // StopHostedNetwork returns at once when the publisher is already stopped or aborted.
            this.StopHostedNetwork();
        }

        public override bool IsHostedNetworkAllowed
        {
            get
            {
                // Always reports allowed, and the setter discards any value.
                return true;
            }

            protected set
            {
            }
        }

        public override string GetHostedNetworkName()
        {
            return this.publisher.Advertisement.LegacySettings.Ssid;
        }

        public override void SetHostedNetworkName(string name)
        {
            // An empty name also throws ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            Logger.Trace("SetHostedNetworkName: New value: {0}", name);

            // WPF SoftAP limits the legth of ssid to 32
            int numberOfBytes = Encoding.ASCII.GetByteCount(name);
            Logger.Info("SetHostedNetworkName: The default encoding character count of {0} is {1}", name, numberOfBytes);

            // ASCII encoding counts one byte per character, so "MyNetwork" gives 9 and is stored,
            // exactly 32 passes, and 33 throws.
            if (numberOfBytes > 32)
            {
                Logger.Error("SetHostedNetworkName: The length of name should be less than 32. Ignore it...");
                throw new ArgumentOutOfRangeException("name", "Character count should be less than 32");
            }

            this.publisher.Advertisement.LegacySettings.Ssid = name;
        }

        public override string GetHostedNetworkKey()
        {
            return this.publisher.Advertisement.LegacySettings.Passphrase.Password;
        }

        public override void SetHostedNetworkKey(string key)
        {
            Logger.Trace("SetHostedNetworkKey: New value received");

            // WPF SoftAP limits the legth from 8 to 63
            int numberOfBytes = Encoding.ASCII.GetByteCount(key);
            Logger.Info("SetHostedNetworkKey: The default encoding character count of the key is {0}", numberOfBytes);

            // The range is inclusive: a key of 8 or 63 characters is stored, while 7 or 64 throws.
            if (numberOfBytes < 8 || numberOfBytes > 63)
            {
                Logger.Error("SetHostedNetworkKey: The length of key should be within 8 and 63. Ignore it...");
                throw new ArgumentOutOfRangeException("key", "The length of key should be within 8 and 63");
            }

            this.publisher.Advertisement.LegacySettings.Passphrase.Password = key;
        }

        public override string GetHostedNetworkAuthAlgorithm()
        {
            // Fixed value, independent of the publisher's settings.
            return "WPA";
        }

        public override NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            // Uses the cached status, not publisher.Status. Null, Created and any other value fall
            // to the default and cast -1 to the state enum.
            switch (this.status)
            {
                case WiFiDirectAdvertisementPublisherStatus.Started:
                    return NativeMethods.WlanHostedNetworkState.Active;
                case WiFiDirectAdvertisementPublisherStatus.Stopped:
                case WiFiDirectAdvertisementPublisherStatus.Aborted:
                    return NativeMethods.WlanHostedNetworkState.Idle;
                default:
                    return (NativeMethods.WlanHostedNetworkState)(-1);
            }
        }

        public override bool StartHostedNetwork()
        {
            string curSSID = this.GetHostedNetworkName();
            string curPresharedKey = this.GetHostedNetworkKey();
            bool stopIssued = false;

            // The live publisher status decides whether a restart path is needed.
            if (this.publisher.Status == WiFiDirectAdvertisementPublisherStatus.Started)
            {
                // The fields hold the values the publisher was last started with; when they match
                // what the advertisement holds, the running group already uses them and no restart
                // is needed.
                if (this.ssid == curSSID && this.presharedKey == curPresharedKey)
                {
                    return true;
                }

                try
                {
                    // If Stop throws, stopIssued stays false, so the wait below will not skip a
                    // Stopped event.
                    this.publisher.Stop();
                    stopIssued = true;
                }
                catch
                {
                }
            }

            try
            {
                this.ssid = curSSID;
                this.presharedKey = curPresharedKey;
                // A signal left by an earlier event is cleared so the wait ends on this Start's event.
                this.signal.Reset();
                this.publisher.Start();
                // WaitOne has no timeout: this blocks until the StatusChanged handler signals, so
                // a publisher that never raises the event hangs the caller. A late Stopped event of
                // the Stop above does not end the wait.
                while (this.signal.WaitOne() && stopIssued && this.status == WiFiDirectAdvertisementPublisherStatus.Stopped)
                {
                    // Clearing the flag means at most one Stopped event is skipped; the next event
                    // ends the loop whatever its status.
                    stopIssued = false;
                }
            }
            catch
            {
            }

            // Exceptions from Start are swallowed, so a failed start shows up only as a false
            // result here.
            return this.status != null && this.status.Value == WiFiDirectAdvertisementPublisherStatus.Started;
        }

        public override bool StopHostedNetwork()
        {
            // Nothing to do when the publisher is already down; this is reported as success.
            if (this.publisher.Status == WiFiDirectAdvertisementPublisherStatus.Stopped ||
                this.publisher.Status == WiFiDirectAdvertisementPublisherStatus.Aborted)
            {
                return true;
            }

            try
            {
                // Stop runs on a task with a two-second bound on the wait; Wait's result is
                // ignored, so a slower stop keeps running after this method returns.
                Task
                    .Factory
                    .StartNew(() =>
                    {
                        if (this.publisher.Status == WiFiDirectAdvertisementPublisherStatus.Started)
                        {
                            this.publisher.Stop();
                        }
                    })
                    .Wait(2000);
            }
            catch
            {
            }

            // If the Stopped event has not arrived yet, status still holds its earlier value and
            // the result is false.
            return this.status != null && this.status.Value == WiFiDirectAdvertisementPublisherStatus.Stopped;
        }

        public override void SetIPAddress(IPAddress ipAddress, IPAddress mask)
        {
            // Do nothing, in this implementation value construted by libraries
            // could not be overwritten by WiFiDirectAdvertisementPublisher.
        }
    }
}
