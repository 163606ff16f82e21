/*
 * Installs the program as a Windows service that runs as LocalSystem and starts automatically,
 * then adds a start trigger and a stop trigger to it. InitializeComponent builds the process and
 * service installers and hooks AfterInstall, so the triggers are set only after the service has
 * been created. SetServiceTriggerOnCustomEvent opens that service, lays out two trigger structures
 * and their subtype GUIDs in unmanaged memory, and passes them to ChangeServiceConfig2. If that
 * call fails, a Win32Exception is thrown and the install step fails.
 */
using Midanix.Plus.Foundation.HostedNetwork;
using Midanix.Plus.Foundation.Native;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace Midanix.Plus.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // This name must equal the ServiceName set in InitializeComponent, or the controller
            // opens a different service or none at all.
            this.SetServiceTriggerOnCustomEvent("c2psvc");
        }

        private void SetServiceTriggerOnCustomEvent(string serviceName)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                using (System.Runtime.InteropServices.SafeHandle serviceHandle = controller.ServiceHandle)
                {
                    // Each trigger holds a pointer to its subtype GUID, so each GUID is copied
                    // into its own unmanaged block that stays allocated until after
                    // ChangeServiceConfig2 returns.
                    IntPtr networkStartGuid = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                    Marshal.StructureToPtr(HostedNetworkConstants.ServiceStartGuid, networkStartGuid, false);

                    IntPtr networkStopGuid = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                    Marshal.StructureToPtr(HostedNetworkConstants.ServiceStopGuid, networkStopGuid, false);

                    NativeMethods.ServiceTrigger trigger = new NativeMethods.ServiceTrigger()
                    {
                        dwTriggerType = NativeMethods.ServiceTriggerType.NetworkEvent,
                        dwAction = NativeMethods.ServiceTriggerAction.ServiceStart,
                        pTriggerSubtype = networkStartGuid
                    };

                    NativeMethods.ServiceTrigger stopTrigger = new NativeMethods.ServiceTrigger()
                    {
                        dwTriggerType = NativeMethods.ServiceTriggerType.NetworkEvent,
                        dwAction = NativeMethods.ServiceTriggerAction.ServiceStop,
                        pTriggerSubtype = networkStopGuid
                    };

                    // Both triggers share one block, matching cTriggers = 2. The stop trigger sits
                    // one structure size in: if the structure were 24 bytes, it would start at
                    // triggers + 24.
                    IntPtr triggers = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.ServiceTrigger)) * 2);
                    Marshal.StructureToPtr(trigger, triggers, false);
                    Marshal.StructureToPtr(stopTrigger, new IntPtr(triggers.ToInt64() + Marshal.SizeOf(typeof(NativeMethods.ServiceTrigger))), false);

                    NativeMethods.ServiceTriggerInfo triggerInfo = new NativeMethods.ServiceTriggerInfo()
                    {
                        cTriggers = 2,
                        pTriggers = triggers
                    };
                    IntPtr triggerInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.ServiceTriggerInfo)));
                    Marshal.StructureToPtr(triggerInfo, triggerInfoPtr, false);

                    bool success = NativeMethods.ChangeServiceConfig2(
                        serviceHandle.DangerousGetHandle(),
                        NativeMethods.ServiceConfig2InfoLevel.ServiceTriggerInfo,
                        triggerInfoPtr);

                    // The error is read right after the native call, before the frees below, so it
                    // reflects ChangeServiceConfig2 and not a later call.
                    int errorCode = Marshal.GetLastWin32Error();

                    Marshal.FreeHGlobal(triggers);
                    Marshal.FreeHGlobal(triggerInfoPtr);
                    Marshal.FreeHGlobal(networkStartGuid);
                    Marshal.FreeHGlobal(networkStopGuid);

                    if (!success)
                    {
                        throw new Win32Exception(errorCode);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceInstaller.Description = "Build Personal Network if LAN is not available";
            this.serviceInstaller.DisplayName = "Midanix Hotspot Service";
            this.serviceInstaller.ServiceName = "c2psvc";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller.AfterInstall += new InstallEventHandler(this.serviceInstaller_AfterInstall);
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }

        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;
    }
}
