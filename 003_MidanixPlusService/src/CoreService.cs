/*
 * Runs as a Windows service that exposes one shared HostedNetworkService object over a named-pipe
 * WCF endpoint and a metadata-exchange endpoint. It also carries the hotspot across sleep. On
 * start and on resume it opens the host, reads a registry flag, and restarts the hotspot if the
 * flag says it was active. On suspend it writes that flag and closes the host. The host is rebuilt
 * around power events while the service object survives, and only shutdown disposes it. When run
 * interactively, Main installs or uninstalls the service instead.
 */
using NLog;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceProcess;
using Microsoft.Win32;
using Midanix.Plus.Foundation;
using Midanix.Plus.Foundation.HostedNetwork;
using Midanix.Plus.Foundation.Native;

namespace Midanix.Plus.Service
{
    class CoreService : ServiceBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private ServiceHost serviceHost;
        private HostedNetworkService service;

        /// <summary>
        /// Uses transport security on the named pipe, and the same binding object is reused each
        /// time the host is rebuilt.
        /// </summary>
        private readonly NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);

        /// <summary>
        /// Base address of the contract endpoint, which is added with an empty relative address;
        /// the metadata endpoint sits at this address plus "mex".
        /// </summary>
        private static readonly Uri HostedNetworkServiceBaseAddress = new Uri("net.pipe://localhost/Midanix+/Service/HostedNetworkService");
        private const string MexRelativeAddress = "mex";
        private static readonly CustomBinding MexBinding = (CustomBinding)MetadataExchangeBindings.CreateMexNamedPipeBinding();
        private static readonly ServiceMetadataBehavior MetadataBehavior = new ServiceMetadataBehavior();

        #region Service state backup

        /// <summary>
        /// Registry subkey under HKEY_LOCAL_MACHINE that holds the resume flag; "1" means the
        /// hotspot was active at suspend, and a missing value is read as "0".
        /// </summary>
        private const string RegistryValueKeyMidanix = @"SOFTWARE\Evritra\Midanix";
        private const string RegistryValueNameResumeHotspot = @"ResumeHotspot";
        private const string Enable = "1";
        private const string Disable = "0";

        #endregion

        private System.ComponentModel.IContainer components;

        public CoreService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The host must be opened before recovery, because StartHostedNetworkService creates the
        /// service object that RecoverHotspotState calls.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            StartHostedNetworkService();
            RecoverHotspotState();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Logger.Trace($"OnPowerEvent: Received {powerStatus}");

            // Acts only while a host is open, so a repeated suspend notice does nothing; the
            // service object is kept so its state carries over to resume.
            if (powerStatus == PowerBroadcastStatus.Suspend && serviceHost != null)
            {
                Logger.Trace("OnPowerEvent: SaveHotspotState...");
                SaveHotspotState();

                Logger.Trace("OnPowerEvent: StopHostedNetworkService...");
                StopHostedNetworkService();
                Logger.Trace("OnPowerEvent: StopHostedNetworkService...finished");
            }

            // Rebuilds only when no host exists, which pairs this branch with the suspend branch
            // above.
            if (powerStatus == PowerBroadcastStatus.ResumeSuspend && serviceHost == null)
            {
                Logger.Trace("OnPowerEvent: StartHostedNetworkService...");
                StartHostedNetworkService();

                Logger.Trace("OnPowerEvent: RecoverHotspotState...");
                RecoverHotspotState();
                Logger.Trace("OnPowerEvent: RecoverHotspotState...finished");
            }

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Closes the host but keeps the service object; only OnShutdown passes true to dispose it.
        /// </summary>
        protected override void OnStop()
        {
            StopHostedNetworkService();
        }

        protected override void OnShutdown()
        {
            StopHostedNetworkService(true);
        }

        private void StartHostedNetworkService()
        {
            // Closes any earlier host so that two hosts never listen on the same pipe address.
            serviceHost?.Close();

            // The instance survives suspend and resume, so a new one is built only on first start
            // or after shutdown has disposed it.
            if (service == null)
            {
                service = new HostedNetworkService();
            }

            serviceHost = new ServiceHost(service, HostedNetworkServiceBaseAddress);
            serviceHost.Description.Behaviors.Add(MetadataBehavior);
            // HostedNetworkService declares ServiceBehaviorAttribute, so Find returns it here;
            // turning this on sends exception details to clients inside faults.
            serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().IncludeExceptionDetailInFaults = true;
            serviceHost.AddServiceEndpoint(typeof(IHostedNetworkService), binding, string.Empty);
            serviceHost.AddServiceEndpoint(typeof(IMetadataExchange), MexBinding, MexRelativeAddress);

            serviceHost.Open();
        }

        private void StopHostedNetworkService(bool includingService = false)
        {
            if (serviceHost != null)
            {
                // Times the close, and the dispose when requested, for the trace log.
                var sw = Stopwatch.StartNew();
                serviceHost.Close();
                serviceHost = null;

                if (includingService)
                {
                    service.Dispose();
                    service = null;
                }

                sw.Stop();
                Logger.Trace("OnShutdown: Stopped in {0}ms", sw.ElapsedMilliseconds);
            }
        }

        private void SaveHotspotState()
        {
            // Only the Active state sets the flag; any other state, including Undefined, clears
            // it.
            var status = service.GetHostedNetworkStatus();
            if (status == NativeMethods.WlanHostedNetworkState.Active)
            {
                Logger.Trace($"SaveHotspotState: Saving the status to registry...");
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(RegistryValueKeyMidanix))
                {
                    regKey?.SetValue(RegistryValueNameResumeHotspot, Enable, RegistryValueKind.String);
                    Logger.Trace($"SaveHotspotState: Status saved");
                }
            }
            else
            {
                // A flag left by an earlier failed restore must not restart a hotspot the user stopped.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(RegistryValueKeyMidanix, true))
                {
                    regKey?.DeleteValue(RegistryValueNameResumeHotspot, false);
                }
            }
        }

        private void RecoverHotspotState()
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(RegistryValueKeyMidanix))
            {
                // Reads the value with a default of "0", so a missing value means no restart.
                if (regKey != null && regKey.GetValue(RegistryValueNameResumeHotspot, Disable).ToString() == Enable)
                {
                    Logger.Trace($"RecoverHotspotState: Recovering the status saved in registry...");
                    // The flag is removed only when the start succeeds, so a failed restart leaves
                    // it in place for the next start or resume to try again.
                    var succeeded = service.StartHostedNetwork();

                    if (succeeded)
                    {
                        regKey.DeleteValue(RegistryValueNameResumeHotspot);
                        Logger.Trace($"RecoverHotspotState: Hotspot was launched successfully");
                    }
                }
            }
        }

        public static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                // Arguments are joined with no separator, so "/i" installs and "/u" uninstalls the
                // service at this executable's path; any other input, including no arguments, does
                // nothing.
                string parameter = string.Concat(args);
                try
                {
                    switch (parameter)
                    {
                        case "/i":
                            ManagedInstallerClass.InstallHelper(new string[] {System.Reflection.Assembly.GetExecutingAssembly().Location});
                            break;

                        case "/u":
                            ManagedInstallerClass.InstallHelper(new string[] {"/u", System.Reflection.Assembly.GetExecutingAssembly().Location});
                            break;
                    }
                }
                catch (Exception e)
                {
                    // An install or uninstall failure is printed and reported through exit code 1.
                    Console.Error.WriteLine(e.Message);
                    Environment.ExitCode = 1;
                }
            }
            else
            {
                // In the non-interactive case the service control manager starts the process and
                // drives the lifecycle methods above.
                ServiceBase.Run(new ServiceBase[] { new CoreService() });
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanHandlePowerEvent lets OnPowerEvent receive suspend and resume notices, and
        /// CanShutdown lets OnShutdown run.
        /// </summary>
        private void InitializeComponent()
        {
            CanHandlePowerEvent = true;
            CanShutdown = true;
            ServiceName = "c2psvc";
        }
    }
}
