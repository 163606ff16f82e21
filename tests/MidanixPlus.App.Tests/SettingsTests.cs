using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Interface;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Properties;
using Midanix.Plus.Security;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Midanix.Plus.App.Tests
{
    /// <summary>
    /// Mono keeps user settings below XDG_DATA_HOME, read once at the first use of the settings:
    /// pointing it at a temporary folder before any test runs keeps every Save out of the home folder.
    /// </summary>
    internal static class TemporarySettingsFolder
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Set()
        {
            string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            EventHandler restore = (sender, args) =>
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            };
            // The tests run in the runner's own domain, never unloaded: the process exit cleans up.
            AppDomain.CurrentDomain.ProcessExit += restore;
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// Adding a known device again renames it and a second sync setting for it replaces the
        /// first; what was saved is what the managers read after the reload.
        /// </summary>
        [Fact]
        public void TrustedDeviceAndItsSyncSettingAreKeptAcrossAReload()
        {
            Settings.Default.FirstRun = false;
            string peers = Settings.Default.PeerMobileID, syncs = Settings.Default.AutoSyncSetting;
            try
            {
                new PeerMobileIDManager(null).Add(new TrustDevice { ID = "phone-1", Name = "Phone" });
                new PeerMobileIDManager(null).Add(new TrustDevice { ID = "phone-1", Name = "My phone" });
                new AutoSyncSettingManager().AddOrUpdate(new AutoSyncProperty { ID = "phone-1", Action = AutoSyncActionType.Copy, Kinds = AutoSyncKindType.Photo });
                new AutoSyncSettingManager().AddOrUpdate(new AutoSyncProperty { ID = "phone-1", Action = AutoSyncActionType.Move, Kinds = AutoSyncKindType.Photo | AutoSyncKindType.Video });

                Settings.Default.Reload();

                TrustDevice device = new PeerMobileIDManager(null).TrustDevices.Single();
                AutoSyncProperty sync = new AutoSyncSettingManager().Get("phone-1");
                Assert.Equal(new object[] { "phone-1", "My phone", AutoSyncActionType.Move, AutoSyncKindType.Photo | AutoSyncKindType.Video },
                    new object[] { device.ID, device.Name, sync.Action, sync.Kinds });
            }
            finally
            {
                Settings.Default.PeerMobileID = peers;
                Settings.Default.AutoSyncSetting = syncs;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// A new manager (as after a restart) loads the stored list before removing from it.
        /// </summary>
        [Fact]
        public void RemovingFromANewManagerUsesTheStoredDevices()
        {
            Settings.Default.FirstRun = false;
            Settings.Default.Name = "Test PC";
            string peers = Settings.Default.PeerMobileID, store = Environment.GetEnvironmentVariable("MIDANIX_CREDENTIAL_STORE");
            Environment.SetEnvironmentVariable("MIDANIX_CREDENTIAL_STORE", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            try
            {
                Settings.Default.PeerMobileID = string.Empty;
                var secureManager = new SecureManager(new LocalDevice(new Configuration()));
                new PeerMobileIDManager(secureManager).Add(new TrustDevice { ID = "phone-1", Name = "Phone" });
                new PeerMobileIDManager(secureManager).Add(new TrustDevice { ID = "phone-2", Name = "Tablet" });

                new PeerMobileIDManager(secureManager).RemoveLastOne();
                var manager = new PeerMobileIDManager(secureManager);
                Assert.Equal("phone-1", new PeerMobileIDManager(secureManager).TrustDevices.Single().ID);
                manager.RemoveAll();
                Assert.Empty(manager.TrustDevices);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIDANIX_CREDENTIAL_STORE", store);
                Settings.Default.PeerMobileID = peers;
                Settings.Default.Save();
            }
        }
    }
}
