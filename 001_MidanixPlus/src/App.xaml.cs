using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using CommandLine;
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Discovery;
using Midanix.Plus.Models.EvritraID;
using Midanix.Plus.Models.Interface;
using Midanix.Plus.Models.Metrics;
using Midanix.Plus.Models.Notification;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Resources.Strings;
using Midanix.Plus.Security;
using Midanix.Plus.Update;
using Midanix.Plus.Util;
using Midanix.Plus.ViewModels;
using Midanix.Plus.Views.Windows;
using Forms = System.Windows.Forms;

namespace Midanix.Plus
{
    /// <summary>
    /// Starts the app: parses the command line, registers the services and view models, shows the
    /// main window and the tray icon, and checks for an update. The app ends only through the
    /// tray icon's Exit.
    /// </summary>
    public partial class App : Application
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly DateTime startTime = DateTime.Now;
        private Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// The parsed command line; every switch is off when it does not parse.
        /// </summary>
        public LaunchOptions Options { get; private set; } = new LaunchOptions();

        /// <summary>
        /// Set by the tray icon's Exit, so the main window closes without the exit prompt.
        /// </summary>
        public bool IsExiting { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Parser.Default.ParseArguments<LaunchOptions>(e.Args).WithParsed(options => Options = options);
            Logger.Info("App: start, silent {0}, no update {1}, no hotspot {2}", Options.IsSilent, Options.NoUpdate, Options.NoHotspot);

            DispatcherHelper.Initialize();
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            notifyIcon = new Forms.NotifyIcon { Icon = SystemIcons.Application, Text = Common.AppName, Visible = true };
            notifyIcon.DoubleClick += (sender, args) => ShowMainWindow();
            notifyIcon.ContextMenu = new Forms.ContextMenu(new[]
            {
                new Forms.MenuItem("Open", (sender, args) => ShowMainWindow()),
                new Forms.MenuItem("Exit", (sender, args) => ExitApp())
            });

            SimpleIoc.Default.Register<Configuration>();
            SimpleIoc.Default.Register<SecureManager>();
            SimpleIoc.Default.Register<LocalDevice>();
            SimpleIoc.Default.Register<MetricManager>();
            SimpleIoc.Default.Register<EvritraIDManager>();
            SimpleIoc.Default.Register<ITrustDeviceCollection, PeerMobileIDManager>();
            SimpleIoc.Default.Register<IAutoSyncCollection, AutoSyncSettingManager>();
            SimpleIoc.Default.Register<IDiscovery, LANDiscovery>();
            SimpleIoc.Default.Register<ISharable, MidanixManager>();
            SimpleIoc.Default.Register(() => new NotificationManager(notifyIcon));
            SimpleIoc.Default.Register<NavigationViewModel>();
            SimpleIoc.Default.Register<MetricsViewModel>();
            SimpleIoc.Default.Register<SettingViewModel>();
            SimpleIoc.Default.Register<DiscoverViewModel>();
            SimpleIoc.Default.Register<ConnectionViewModel>();

            Configuration configuration = SimpleIoc.Default.GetInstance<Configuration>();
            // The first-run setup in Configuration's static constructor is done by now; the setter
            // saves the settings, so only a first run writes.
            if (Configuration.FirstRun)
            {
                Configuration.FirstRun = false;
            }
            Report(SimpleIoc.Default.GetInstance<MetricManager>(), configuration);

            // Created before any other window, so it becomes the application's MainWindow. Its
            // handle exists even when hidden, since dialogs take it as their Owner.
            MainWindow = new MainWindow();
            new WindowInteropHelper(MainWindow).EnsureHandle();
            if (!Options.IsSilent)
            {
                MainWindow.Show();
            }
            // Usage data consent comes first; the network check starts on the channel page.
            NavigationHelper.Navigate(configuration.IsCollelctMetrics ? UriBase.ConfigureChannel : UriBase.RecomfirmRecordMetrics);

            if (!Options.NoUpdate)
            {
                ThreadPool.QueueUserWorkItem(o => CheckUpdate());
            }
        }

        /// <summary>
        /// The installer starts the app with "--report install,SOURCE" or "--report
        /// update,OLDVERSION,SOURCE"; the new version is the one running.
        /// </summary>
        private void Report(MetricManager metricManager, Configuration configuration)
        {
            string[] report = Options.ReportAction?.ToArray() ?? new string[0];
            if (report.Length > 1 && report[0] == "install")
            {
                metricManager.ReportInstall(report[1]);
            }
            else if (report.Length > 2 && report[0] == "update")
            {
                metricManager.ReportUpdate(report[1], report[2], configuration.Version.ToString());
            }
        }

        /// <summary>
        /// Runs off the UI thread. A newer version is downloaded, announced, then installed.
        /// </summary>
        private void CheckUpdate()
        {
            UpdateManager updateManager = new UpdateManager();
            if (!updateManager.CheckUpdate())
            {
                return;
            }

            updateManager.DownloadInstaller();
            if (File.Exists(updateManager.InstallerLocalPath))
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    new UpdateWindow().ShowDialog();
                    try
                    {
                        updateManager.Install();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "App: update install failed");
                    }
                });
            }
        }

        private void ShowMainWindow()
        {
            MainWindow.Show();
            MainWindow.ShowInTaskbar = true;
            MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
        }

        /// <summary>
        /// Cleanup stops discovery, the hotspot and the connection before the app shuts down.
        /// </summary>
        private void ExitApp()
        {
            Cleanup<ConnectionViewModel>();
            Cleanup<DiscoverViewModel>();
            Cleanup<NavigationViewModel>();
            Cleanup<SettingViewModel>();
            Cleanup<MetricsViewModel>();
            SimpleIoc.Default.GetInstance<MetricManager>().ReportRunTimeSinceLaunch(startTime);
            IsExiting = true;
            Shutdown();
        }

        /// <summary>
        /// Only a view model that exists is cleaned up; none is made for it.
        /// </summary>
        private static void Cleanup<T>() where T : ViewModelBase
        {
            if (SimpleIoc.Default.ContainsCreated<T>())
            {
                SimpleIoc.Default.GetInstance<T>().Cleanup();
            }
        }

        /// <summary>
        /// Every way out (tray, declined consent) takes the tray icon away.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            notifyIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
