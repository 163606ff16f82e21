/*
 * Drives the startup network check and the device discovery list. CheckNetStart arms two timers. A
 * one-shot thread-pool timer reacts quickly to the network manager's status. A 10-second
 * dispatcher timer prompts the user through messenger tokens while no usable network exists.
 * Either success path passes CheckNetOK as the message callback, and it starts discovery listening
 * and broadcasting, the no-result timer and possibly the hotspot. Discovery events then add and
 * remove devices in the bound Devices collection on the UI thread, and Cleanup stops the timers,
 * unhooks the events and shuts discovery down.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Collections.ObjectModel;

using NLog;
using GalaSoft.MvvmLight;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Command;

using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Network;
using Midanix.Plus.Models.Discovery;
using Midanix.Plus.Models.Interface;

using Midanix.Plus.Util;
using Midanix.Plus.Security;
using Midanix.Plus.Models.Metrics;
using Midanix.Plus.Views;

namespace Midanix.Plus.ViewModels
{
    /// <summary>
    /// All properties that require some logic even though they're not properties at all should
    /// be expose as field and just the property accessors get a few exposed functionality
    /// This viewmodel is quite complicated so care has to be taken when optimizing
    /// binding will not work on properties that do different things something like
    /// public bool IsConnected
    /// {
    ///    get
    ///    {
    ///         return GetSomeThingElseProperty() &amp;&amp; Connection.IsSomething()
    ///    }
    /// }
    /// </summary>
    public class DiscoverViewModel : ViewModelBase
    {
        #region Properties

        private IDiscovery discovery;
        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();
        private SecureManager secureManager;
        private LocalDevice localDevice;
        private MetricManager metricManager;
        private ITrustDeviceCollection trustDeviceCollection;
        private readonly ConnectionViewModel connection;

        /// <summary>
        /// Fires 1 ms after its first start. AutoReset is off, so it runs once per Start. Paths
        /// that want another check set Interval to 1000 and start it again.
        /// </summary>
        private System.Timers.Timer checkNetTimer = new System.Timers.Timer(1);
        /// <summary>
        /// Ticks every 10 seconds while started. The tick stops it, and only the failure branch
        /// restarts it, so the user is prompted again every 10 seconds until the network is usable.
        /// </summary>
        private DispatcherTimer checkNetDialogTimer = new DispatcherTimer();
        /// <summary>
        /// Becomes true only when the 10-second wait ends with Devices empty, and is cleared when
        /// any device comes online.
        /// </summary>
        private bool noResult;
        private DispatcherTimer timer;
        private RelayCommand createQR;
        /// <summary>
        /// Set only when StartSoftAP actually asks for the hosted network, so CheckNetOK does not
        /// request it again afterwards.
        /// </summary>
        private bool alreadyDoStartHotspot;


        #endregion

        #region Constructor
        public DiscoverViewModel(IDiscovery discovery,
            SecureManager secureManager,
            LocalDevice localDevice,
            MetricManager metricManager,
            ITrustDeviceCollection trustDeviceCollection,
            ConnectionViewModel connection
        )
        {
            this.discovery = discovery;
            this.secureManager = secureManager;
            this.localDevice = localDevice;
            this.metricManager = metricManager;
            this.trustDeviceCollection = trustDeviceCollection;
            this.connection = connection;

            localDevice.DeviceInfoChanged += OnLocalDeviceInfoChanged;

            // This is the wait for search results, and its callback stops the timer so it fires
            // once per start. After 10 s with zero devices, NoResult becomes true, and with one
            // device it becomes false. Discovery_DeviceStatusChanged stops the timer early when a
            // device appears.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Normal,
                (sender, args) => {
                    (sender as DispatcherTimer)?.Stop();
                    NoResult = Devices.Count == 0;
                }, DispatcherHelper.UIDispatcher);

            this.discovery.DeviceStatusChanged += Discovery_DeviceStatusChanged;

            checkNetDialogTimer.Interval = TimeSpan.FromSeconds(10);
            checkNetDialogTimer.Tick += checkNetDialogTimer_Tick;

            checkNetTimer.AutoReset = false;
            checkNetTimer.Elapsed += OnCheckNetTimerElapsed;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Returns whatever QR text the secure manager holds at the moment. Bindings re-read it
        /// only when PropertyChanged is raised for QRCode.
        /// </summary>
        public string QRCode
        {
            get { return (secureManager.CurrentQR); }
        }

        public bool NoResult
        {
            get { return noResult; }
            set
            {
                Set(() => NoResult, ref noResult, value);
            }
        }

        public RelayCommand CreateQR
        {
            get
            {
                // The command creates no new QR; it only makes bindings fetch CurrentQR again.
                // OnLocalDeviceInfoChanged, by contrast, regenerates the QR first.
                return createQR ?? (createQR = new RelayCommand(() => {
                    RaisePropertyChanged("QRCode");
                }));
            }
        }
        #endregion

        /// <summary>
        /// Both timers start together. The fast one catches a network that is already usable, and
        /// the slow one prompts the user if nothing usable has appeared after 10 seconds.
        /// </summary>
        public void CheckNetStart()
        {
            checkNetTimer.Start();
            checkNetDialogTimer.Start();
        }

        /// <summary>
        /// Called when the user answers yes on the no-adapter prompt. It restarts the dialog timer
        /// and schedules another fast check one second later.
        /// </summary>
        private void ResetCheckNetTimers()
        {
            checkNetDialogTimer.Start();
            checkNetTimer.Interval = 1000;
            checkNetTimer.Start();
        }

        /// <summary>
        /// Trusted devices with no current connection mean a known phone is expected back, so only
        /// mobile discovery starts and the reconnection flag is set. Otherwise both PC and mobile
        /// discovery start.
        /// </summary>
        private void CheckNetOK()
        {
            if (trustDeviceCollection.TrustDevices.Count() > 0 && connection.Current == null)
            {
                discovery.StartMobileListen();
                discovery.StartMobileBroadcast();
                connection.IsWaitingForReconnection = true;
            }
            else
            {
                discovery.StartPCListen();
                discovery.StartPCBroadcast();
                discovery.StartMobileListen();
                discovery.StartMobileBroadcast();
            }

            // Begins the 10-second wait whose result decides NoResult.
            timer?.Start();

            // Null counts as not started. The hotspot is tried once, but the flag is set only when
            // a wireless adapter exists, so without one each call reports the metric again. The
            // --nohotspot switch skips it.
            bool? isHotspotStarted = NetworkManager.Instance.IsHotspotStarted;
            if (isHotspotStarted != true && !alreadyDoStartHotspot && !((Application.Current as App)?.Options.NoHotspot ?? false))
            {
                StartSoftAP();
            }
        }

        private void checkNetDialogTimer_Tick(object sender, EventArgs e)
        {
            // Stopped so it does not tick again while the message is handled. Only the failure
            // branch below restarts it.
            checkNetDialogTimer.Stop();
            var status = NetworkManager.Instance.NetworkManagerStatus;
            if (status == NetworkManagerStatus.HasConnection ||
                status == NetworkManagerStatus.SoftAPSuccess)
            {
                checkNetDialogTimer.Stop();
                var message = new NotificationMessageAction<bool>(this, null,
                    (result) =>
                    {
                        CheckNetOK();
                    });
                MessengerInstance.Send(message, Tokens.NetCheckSuccessed);
            }
            else
            {
                // The callback exits the process when the user answers false. A true answer leaves
                // the restarted timer to check again in 10 seconds.
                var message = new NotificationMessageAction<bool>(this, null,
                    (result) =>
                    {
                        if (!result)
                        {
                            Environment.Exit(0);
                        }
                    });
                MessengerInstance.Send(message, Tokens.NetCheckFailed);
                checkNetDialogTimer.Start();
            }
        }

        /// <summary>
        /// Elapsed runs on a thread pool thread, so the no-adapter and success paths are marshalled
        /// to the UI dispatcher before they touch the DispatcherTimer and send the message.
        /// </summary>
        private void OnCheckNetTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            NetworkManagerStatus status = NetworkManager.Instance.NetworkManagerStatus;
            // Initial, Success and NoConnection do nothing here. With AutoReset off, the timer is
            // not restarted for them, so further checking is left to the dialog timer.
            switch (status)
            {
                case NetworkManagerStatus.Initial:
                case NetworkManagerStatus.Success:
                    break;
                case NetworkManagerStatus.NoAdapter:
                    DispatcherHelper.CheckBeginInvokeOnUI(() => {
                        checkNetDialogTimer.Stop();
                        var message = new NotificationMessageAction<bool>(this, null,
                            (result) => {
                                if (result)
                                {
                                    ResetCheckNetTimers();
                                }
                                else
                                {
                                    Environment.Exit(0);
                                }
                            });
                        MessengerInstance.Send(message, Tokens.NetCheckNoAdapter);
                    });
                    break;
                case NetworkManagerStatus.HasConnection:
                case NetworkManagerStatus.SoftAPSuccess:
                    DispatcherHelper.CheckBeginInvokeOnUI(() => {
                        checkNetDialogTimer.Stop();
                        var message = new NotificationMessageAction<bool>(this, null,
                            (result) =>
                            {
                                CheckNetOK();
                            });
                        MessengerInstance.Send(message, Tokens.NetCheckSuccessed);
                    });
                    break;
                case NetworkManagerStatus.NoConnection:
                    break;
                // Runs on the pool thread. It retries the soft AP and polls again one second
                // later, repeating for as long as the status stays SoftAPFailed.
                case NetworkManagerStatus.SoftAPFailed:
                    StartSoftAP();
                    checkNetTimer.Interval = 1000;
                    checkNetTimer.Start();
                    break;
            }
        }
        private void StartSoftAP()
        {
            if (NetworkManager.Instance.HasWirelessAdapter)
            {
                alreadyDoStartHotspot = true;
                // The network name is the fixed prefix joined to the default device name with an
                // underscore, and the passphrase comes from the secure manager.
                NetworkManager.Instance.StartHostedNetwork(
                    string.Format("{0}_{1}", "CTHS", DeviceNameHelper.DeviceDefaultName),
                    secureManager.HotspotPassphrase, 20000);
            }
            else
            {
                // Without a wireless adapter no hotspot is attempted and the flag stays unset;
                // only the current hotspot state is reported.
                metricManager.ReportCreateSoftAp(NetworkManager.Instance.IsHotspotStarted);
            }
        }

        /// <summary>
        /// The event is triggered by the discovery service to indicate that
        /// the status of a device entry has changed. This class now has to reflect
        /// this in the collection displayed on-screen
        /// </summary>
        private void Discovery_DeviceStatusChanged(Device device, DeviceState state)
        {
            // CheckBeginInvokeOnUI runs the change directly when already on the UI thread and
            // queues it otherwise, so the bound Devices collection is only changed on the
            // dispatcher thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() => {
                switch (state)
                {
                    case DeviceState.Offline:
                        // Removing a device that is not in the list leaves the list unchanged.
                        Devices.Remove(device);
                        break;
                    case DeviceState.Online:
                        Devices.Add(device);
                        // The first device to come online ends the no-result wait early and clears
                        // NoResult. States other than Online and Offline are ignored.
                        timer?.Stop();
                        NoResult = false;
                        break;
                }
            });
        }

        #region Events

        private void OnLocalDeviceInfoChanged(object sender, EventArgs e)
        {
            // The local device's info feeds the QR, so the QR is regenerated before bindings are
            // told to re-read it.
            secureManager.UpdateQR();
            RaisePropertyChanged("QRCode");
        }
        #endregion

        #region Cleanup
        public override void Cleanup()
        {
            // The checks and handlers end first. Broadcast and listening stop before the network
            // manager singleton is disposed and discovery is cleaned up.
            checkNetTimer.Stop();
            checkNetDialogTimer.Stop();
            timer?.Stop();
            localDevice.DeviceInfoChanged -= OnLocalDeviceInfoChanged;
            discovery.DeviceStatusChanged -= Discovery_DeviceStatusChanged;
            discovery.StopPCBroadcasting();
            discovery.StopMobileBroadcasting();
            discovery.StopMobileListening();
            discovery.StopPCListening();
            NetworkManager.Instance.Dispose();

            discovery.CleanUp();

            // ViewModelBase.Cleanup unregisters this instance from its messenger.
            base.Cleanup();
        }
        #endregion
    }
}
