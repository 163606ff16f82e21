/*
 * Turns menu selections and transfer-direction choices into page navigation. Each choice leads to
 * the QR scan page, the PC search page, a transfer page or the entrance page. The choice depends
 * on whether a connection exists or a reconnection is awaited, and on the type of the target
 * device. The last chosen direction is kept in transferOpeation and read later by the NavigateMenu
 * setter and HandlerNavigateFileTransfer. When the connection reaches Connected, the page for the
 * current menu is opened again. Disconnect-like states reset the direction and send the GoHome
 * token. Sign-in state for the ID service lives in EvritraIDSignIn and EvritraIDTip.
 * SaveEvritraIDTokenUsername sets it from a redirect URI and then loads the user name on a pool
 * thread.
 */
using System;
using System.Linq;
using System.Windows;

using NLog;
using System.Web;
using NLog.Fluent;
using System.Diagnostics;
using System.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Discovery;
using Midanix.Plus.Models.Interface;
using Midanix.Plus.Models.EvritraID;
using Midanix.Plus.Models.Metrics;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Util;
using Midanix.Plus.Views;
using Strings = Midanix.Plus.Resources.Strings;
using Midanix.Plus.Views.Dialogs;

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
    public class NavigationViewModel : ViewModelBase
    {
        #region Properties

        private ConnectionViewModel connection;
        private ISharable sharable;
        private Configuration configuration;
        private MetricManager metricManager;
        private EvritraIDManager evritraIDManager;
        private IDiscovery discovery;
        private ITrustDeviceCollection trustDevices;
        /// <summary>
        /// Static and shared by all instances; OpenURL uses it to record failures.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the current menu. The setter acts only when the value really changes.
        /// </summary>
        private NavigateMenuType navigateMenu;
        /// <summary>
        /// Holds the direction last chosen on the transfer entrance page. It is reset to None on
        /// Idle, Disconnected or Failed, and whenever the connected device's type does not fit the
        /// direction.
        /// </summary>
        private TransferOpeationType transferOpeation;
        private RelayCommand<string> openURL;
        private RelayCommand<NavigateMenuType> changedNavigateMenu;
        public RelayCommand<TransferOpeationType> changedNavigateTransferPage;
        public RelayCommand<Uri> saveEvritraIDTokenUsername;
        private RelayCommand openEvritraID;

        private RelayCommand openSMS;

        private RelayCommand openMainPage;
        /// <summary>
        /// Starts as true when a stored token exists. SaveEvritraIDTokenUsername sets it after a
        /// successful sign-in.
        /// </summary>
        private bool evritraIDSignIn;
        private string evritraIDTip;
        private RelayCommand backFromPcSearchCommand;

        #endregion

        #region Constructor
        public NavigationViewModel(ConnectionViewModel connection,
            ISharable sharable,
            Configuration configuration,
            MetricManager metricManager,
            EvritraIDManager evritraIDManager,
            IDiscovery discovery,
            ITrustDeviceCollection trustDevices)
        {
            this.connection = connection;
            this.sharable = sharable;
            this.configuration = configuration;
            this.metricManager = metricManager;
            this.evritraIDManager = evritraIDManager;
            this.discovery = discovery;
            this.trustDevices = trustDevices;

            // Registered without a token, so these handlers receive ContextState and
            // NavigateMenuType messages that are sent without one. ViewModelBase.Cleanup removes
            // the registrations.
            MessengerInstance.Register<ContextState>(this, HandlerContextStateChanged);
            MessengerInstance.Register<NavigateMenuType>(this, HandlerNavigateMenu);
            evritraIDSignIn = !string.IsNullOrEmpty(evritraIDManager.Token);
            // The tip shows the saved user name when signed in and the sign-in prompt text
            // otherwise.
            evritraIDTip = evritraIDSignIn ? configuration.EvritraIDUserName : Strings.Menu.EvritraIDTips;
        }
        #endregion

        #region Public Properties
        public bool EvritraIDSignIn
        {
            get { return evritraIDSignIn; }
            set { Set(() => EvritraIDSignIn, ref evritraIDSignIn, value); }
        }
        public string EvritraIDTip
        {
            get { return evritraIDTip; }
            set { Set(() => EvritraIDTip, ref evritraIDTip, value); }
        }

        public NavigateMenuType NavigateMenu
        {
            get { return navigateMenu; }
            set
            {
                // Set returns false when the value is unchanged, so selecting the menu that is
                // already current navigates nowhere.
                if (Set(() => NavigateMenu, ref navigateMenu, value))
                {
                    switch (value)
                    {
                        case NavigateMenuType.Home:
                            NavigationHelper.Navigate(UriBase.Home);
                            break;
                        case NavigateMenuType.FileTransfers:
                            // With no target and no pending reconnection, the page comes from the
                            // chosen direction: None gives the entrance, either phone direction
                            // gives the QR page and ToPC gives the PC search. While only waiting
                            // for reconnection, the target is null, and
                            // HandlerNavigateFileTransfer treats null as Mobile.
                            Device targetDevice = connection.Current?.TargetDevice;
                            if (targetDevice == null && !connection.IsWaitingForReconnection)
                            {
                                switch (transferOpeation)
                                {
                                    case TransferOpeationType.None:
                                        NavigationHelper.Navigate(UriBase.TransferEntrance);
                                        break;
                                    case TransferOpeationType.ToPhone:
                                    case TransferOpeationType.FormPhone:
                                        NavigationHelper.Navigate(UriBase.ScanQR);
                                        break;
                                    case TransferOpeationType.ToPC:
                                        NavigationHelper.Navigate(UriBase.DeviceFound);
                                        break;
                                }
                            }
                            else
                            {
                                HandlerNavigateFileTransfer(targetDevice);
                            }
                            break;
                        case NavigateMenuType.AutoSync:
                            // AutoSync needs a live connection or a pending reconnection; without
                            // either the user is sent to scan the QR code first.
                            if (connection.Current == null && !connection.IsWaitingForReconnection)
                            {
                                NavigationHelper.Navigate(UriBase.ScanQR);
                            }
                            else
                            {
                                NavigationHelper.Navigate(UriBase.AutoSync);
                            }
                            break;
                        case NavigateMenuType.SMS:
                            if (connection.Current == null && !connection.IsWaitingForReconnection)
                            {
                                NavigationHelper.Navigate(UriBase.ScanQR);
                            }
                            else
                            {
                                NavigationHelper.Navigate(UriBase.SMS);
                                // SMS sync starts only for a signed-in user, but data is pulled
                                // whenever a context exists.
                                if (evritraIDSignIn)
                                {
                                    connection.Current?.StartSMS();
                                }
                                connection.Current?.PullSMSData();
                            }
                            break;
                        case NavigateMenuType.AllTransfers:
                            NavigationHelper.Navigate(UriBase.AllTransfer);
                            break;
                        case NavigateMenuType.Settings:
                            NavigationHelper.Navigate(UriBase.Settings);
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        public RelayCommand<string> OpenURL
        {
            get
            {
                // Any exception from starting the process is logged at Error level and not
                // rethrown, so a bad URL leaves the view unchanged.
                return openURL ?? (openURL = new RelayCommand<string>((url) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(url));
                    }
                    catch (Exception e)
                    {
                        logger.Log(LogLevel.Error, e);
                    }
                }));
            }
        }

        public RelayCommand OpenEvritraID
        {
            get
            {
                // Does nothing when a token already exists. Otherwise it asks for the sign-in
                // page, and the callback starts SMS only if sign-in has succeeded by the time it
                // runs.
                return openEvritraID ?? (openEvritraID = new RelayCommand(() => {
                    var message = new NotificationMessageAction(this, null, () => {
                            if (evritraIDSignIn)
                            {
                                connection.Current?.StartSMS();
                            }
                    });
                    
                    if (string.IsNullOrEmpty(evritraIDManager.Token))
                    {
                        MessengerInstance.Send(message, Tokens.OpenEvritraID);
                    }
                }));
            }
        }
        /// <summary>
        /// Without a token, the SMS page opens only when the sign-in callback finds the user signed
        /// in. With a token it opens at once. If NavigateMenu is already SMS, the setter does not
        /// navigate.
        /// </summary>
        public void SwitchToSMSPage()
        {
            if (string.IsNullOrEmpty(evritraIDManager.Token))
            {
                var message = new NotificationMessageAction(this, null, () => {
                    if(EvritraIDSignIn)
                    {
                        NavigateMenu = NavigateMenuType.SMS;
                        connection.Current?.StartSMS();
                    }
                });

                MessengerInstance.Send(message, Tokens.OpenEvritraID);
            }
            else
            {
                NavigateMenu = NavigateMenuType.SMS;
            }
        }
        public RelayCommand OpenSMS
        {
            get
            {
                return openSMS ?? (openSMS = new RelayCommand(() =>
                {
                    SwitchToSMSPage();
                }));
            }
        }
        public RelayCommand OpenMainPageCommand
        {
            get
            {
                return openMainPage ?? (openMainPage = new RelayCommand(() =>
                {                    
                    // ShowDialog blocks until the sign-in dialog closes. The channel page opens
                    // afterwards whether or not sign-in succeeded.
                    if (!evritraIDSignIn)
                    {
                        EvritraIDDialog dialog = new EvritraIDDialog();
                        dialog.Owner = Application.Current.MainWindow;
                        dialog.ShowDialog();
                    }
                    NavigationHelper.Navigate(UriBase.ConfigureChannel);
                }));
            }
        }

        public RelayCommand<NavigateMenuType> ChangedNavigateMenu
        {
            get
            {
                // Goes through the NavigateMenu setter, so the same menu chosen twice has no
                // effect.
                return changedNavigateMenu ?? (changedNavigateMenu = new RelayCommand<NavigateMenuType>((type) => {
                    NavigateMenu = type;
                }));
            }
        }

        public RelayCommand<TransferOpeationType> ChangedNavigateTransferPage
        {
            get
            {
                return changedNavigateTransferPage ?? (changedNavigateTransferPage = new RelayCommand<TransferOpeationType>((type) =>
                {
                    // The direction is stored before any navigation, so a later Connected message
                    // still knows which transfer page to show.
                    transferOpeation = type;
                    Device targetDevice = connection.Current?.TargetDevice;
                    DeviceType deviceType = Midanix.Plus.Models.Core.DeviceType.Desktop;
                    DeviceType? targetDeviceType = connection.Current?.TargetDevice?.Type;
                    // The Desktop start value is always overwritten. It becomes the target's type
                    // when a target exists, and Mobile otherwise, which includes the wait for
                    // reconnection.
                    deviceType = targetDeviceType.HasValue ? (DeviceType)targetDeviceType : DeviceType.Mobile;
                    // && binds tighter than ||. The result is true for a current context in the
                    // Connected state, or for a pending reconnection even when Current is null.
                    bool isConnected = connection.Current != null && connection.Current.State == ContextState.Connected || connection.IsWaitingForReconnection;
                    switch (type)
                    {
                        case TransferOpeationType.ToPhone:
                            if (isConnected)
                            {
                                // A desktop link cannot serve a phone transfer. The current
                                // context is detached from Current, then passed to Disconnect, and
                                // the user is sent to scan the QR code.
                                if (deviceType == DeviceType.Desktop)
                                {
                                            var outofService = connection.Current;
                                            connection.Current = null;
                                            sharable.Disconnect(outofService);

                                        NavigationHelper.Navigate(UriBase.ScanQR);
                                }
                                else if (deviceType == DeviceType.Mobile)
                                {
                                    NavigationHelper.Navigate(UriBase.PhoneTransfer);
                                }
                            }
                            else
                            {
                                NavigationHelper.Navigate(UriBase.ScanQR);
                            }
                            break;
                        case TransferOpeationType.FormPhone:
                            if (isConnected)
                            {
                                if (deviceType == DeviceType.Desktop)
                                {
                                            // Unlike ToPhone, this branch also clears the
                                            // reconnection flag before disconnecting.
                                            var outofService = connection.Current;
                                            connection.Current = null;
                                            connection.IsWaitingForReconnection = false;
                                            sharable.Disconnect(outofService);
                                    NavigationHelper.Navigate(UriBase.ScanQR);

                                }
                                else if (deviceType == DeviceType.Mobile)
                                {
                                    NavigationHelper.Navigate(UriBase.BrowsePhone);
                                }
                            }
                            else
                            {
                                NavigationHelper.Navigate(UriBase.ScanQR);
                            }
                            break;
                        case TransferOpeationType.ToPC:
                            if (isConnected)
                            {
                                // When a phone is linked, discovery switches to PC mode: PC
                                // broadcast and listening start and the mobile side stops.
                                if (deviceType == DeviceType.Mobile)
                                {
                                    //停止手机端的Listen和Broadcast，这样手机端就没有其它设备可见了
                                    var outofService = connection.Current;
                                    connection.Current = null;
                                    discovery.StartPCBroadcast();
                                    discovery.StartPCListen();
                                    discovery.StopMobileBroadcasting();
                                    discovery.StopMobileListening();
                                    // Current can be null here when isConnected came only from the
                                    // reconnection flag, so Disconnect is skipped in that case.
                                    if (outofService != null)
                                    {
                                        sharable.Disconnect(outofService);
                                    }
                                    //开始搜索PC
                                    NavigationHelper.Navigate(UriBase.DeviceFound);

                                }
                                else if (deviceType == DeviceType.Desktop)
                                {
                                    NavigationHelper.Navigate(UriBase.PCTransfer);
                                }
                            }
                            else
                            {
                                NavigationHelper.Navigate(UriBase.DeviceFound);
                            }
                            break;

                        case TransferOpeationType.None:
                            NavigationHelper.Navigate(UriBase.TransferEntrance);
                            break;
                        default:
                            break;
                    }
                }));
            }
        }

        public RelayCommand BackFromPcSearchCommand
        {
            get
            {
                return backFromPcSearchCommand ?? (backFromPcSearchCommand = new RelayCommand(() => {
                    // Leaving the PC search restores mobile discovery. With trusted devices, PC
                    // discovery stops and a reconnection is awaited; otherwise both sides stay
                    // discoverable.
                    NavigationHelper.Navigate(UriBase.TransferEntrance);
                    //搜索设备窗口关闭后，要开启设备的Broadcast
                    discovery.StartMobileBroadcast();
                    discovery.StartMobileListen();
                    if (trustDevices.TrustDevices.Any())
                    {
                        connection.IsWaitingForReconnection = true;
                        //停止PC的Listen和Broadcast，这样PC端就没有其它设备可见了
                        discovery.StopPCBroadcasting();
                        discovery.StopPCListening();
                    }
                    else
                    {
                        discovery.StartPCBroadcast();
                        discovery.StartPCListen();
                    }
                }));
            }
        }

        public RelayCommand<Uri> SaveEvritraIDTokenUsername
        {
            get
            {
                return saveEvritraIDTokenUsername ?? (saveEvritraIDTokenUsername = new RelayCommand<Uri>((uri) => {
                    // Expects the redirect URI of the sign-in page. A null URI or a missing or
                    // empty token in its query is ignored without any change.
                    if (uri == null)
                    {
                        return;
                    }

                    string token = HttpUtility.ParseQueryString(uri.Query).Get("lenovoid.wust");
                    if (string.IsNullOrEmpty(token))
                    {
                        return;
                    }

                    // The sign-in time is reported as a UTC timestamp in the universal sortable
                    // "u" format.
                    metricManager.ReportEvritraID(EvritraIDAction.SignIn, DateTime.UtcNow.ToString("u"));
                    evritraIDManager.Token = token;

                    EvritraIDSignIn = true;
                    //通知主类一切准备就绪，可以关闭登录界面了
                    Messenger.Default.Send(true, Tokens.CloseEvritraID);

                    // The token is passed as the work item's state. A lookup failure or a null
                    // result is swallowed, leaving the saved name and the tip unchanged.
                    ThreadPool.QueueUserWorkItem((t) => {
                        try
                        {
                            EvritraIDUserInfo userInfo = evritraIDManager.GetUserInfoByToken((string)t);
                            if (userInfo != null)
                            {
                                configuration.EvritraIDUserName = userInfo.Username;
                                configuration.Save();
                                EvritraIDTip = userInfo.Username;
                            }
                        }
                        catch { }
                    }, token);
                }));
            }
        }

        #endregion

        #region Events

        private void HandlerContextStateChanged(ContextState state)
        {
            switch (state)
            {
                // Any of these states puts the direction back to None and sends the GoHome token
                // with a null payload.
                case ContextState.Idle:
                case ContextState.Disconnected:
                case ContextState.Failed:
                    //还原菜单
                    transferOpeation = TransferOpeationType.None;
                    MessengerInstance.Send<string>(null, Tokens.GoHome);
                    break;
                case ContextState.Connected:
                    Device device = connection.Current?.TargetDevice;
                    // Without a target device nothing is refreshed. States not listed in this
                    // switch are ignored.
                    if (device == null)
                    {
                        return;
                    }
                    if (evritraIDSignIn)
                    {
                        connection.Current?.StartSMS();
                    }
                    // Reopens the page for the menu that was current when the connection finished,
                    // so a user who chose a feature before connecting lands on it.
                    switch (NavigateMenu)
                    {
                        case NavigateMenuType.FileTransfers:
                            HandlerNavigateFileTransfer(device);
                            break;
                        case NavigateMenuType.AutoSync:
                            NavigationHelper.Navigate(UriBase.AutoSync);
                            break;
                        case NavigateMenuType.SMS:
                            NavigationHelper.Navigate(UriBase.SMS);
                            connection.Current?.PullSMSData();
                            break;
                        default:
                            break;
                    }
                    break;
            }
        }

        private void HandlerNavigateMenu(NavigateMenuType type)
        {
            NavigateMenu = type;
        }

        private void HandlerNavigateFileTransfer(Device targetDevice)
        {
            // A null target counts as Mobile. For example, ToPC with no target finds Mobile,
            // resets the direction to None and shows the entrance, while ToPhone with no target
            // shows the phone transfer page.
            DeviceType deviceType = (targetDevice != null) ? targetDevice.Type : DeviceType.Mobile;
            switch (transferOpeation)
            {
                case TransferOpeationType.ToPhone:
                    if (deviceType == DeviceType.Mobile)
                    {
                        NavigationHelper.Navigate(UriBase.PhoneTransfer);
                    }
                    else
                    {
                        //恢复菜单
                        transferOpeation = TransferOpeationType.None;
                        NavigationHelper.Navigate(UriBase.TransferEntrance);
                    }
                    break;
                case TransferOpeationType.FormPhone:
                    if (deviceType == DeviceType.Mobile)
                    {
                        NavigationHelper.Navigate(UriBase.BrowsePhone);
                    }
                    else
                    {
                        //恢复菜单
                        transferOpeation = TransferOpeationType.None;
                        NavigationHelper.Navigate(UriBase.TransferEntrance);
                    }
                    break;
                case TransferOpeationType.ToPC:
                    if (deviceType == DeviceType.Desktop)
                    {
                        NavigationHelper.Navigate(UriBase.PCTransfer);
                    }
                    else
                    {
                        //恢复菜单
                        transferOpeation = TransferOpeationType.None;
                        NavigationHelper.Navigate(UriBase.TransferEntrance);
                    }
                    break;
                case TransferOpeationType.None:
                    NavigationHelper.Navigate(UriBase.TransferEntrance);
                    break;
            }
        }
        #endregion
    }
}
