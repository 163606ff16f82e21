using System;
using System.IO.Pipes;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using Midanix.Plus.Foundation.Native;
using Midanix.Plus.Service;
using Xunit;

namespace Midanix.Plus.Tests
{
    /// <summary>
    /// Starts the Windows service class in process (OnStart opens the net.pipe host); Mono keeps the
    /// registry under MONO_REGISTRY_PATH.
    /// </summary>
    public class CoreServiceTests
    {
        private const string Key = @"SOFTWARE\Evritra\Midanix";

        [Theory]
        // Mono cannot decode an enum of an assembly whose name has a '+' in an attribute, so the state is an int.
        [InlineData("1", (int)NativeMethods.WlanHostedNetworkState.Active, null)]
        [InlineData("0", -1, "0")]
        public void StartRestoresOnlyASavedRunningHotspot(string saved, int expected, string left)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("ResumeHotspot", saved, RegistryValueKind.String);
            }

            RunService((service, powerEvent) =>
            {
                Assert.Equal(expected, (int)service.GetHostedNetworkStatus());
                Assert.Equal(left, ResumeHotspot());
            });
        }

        [Fact]
        public void RunningHotspotIsSavedOnSuspendAndStartedOnResume()
        {
            RunService((service, powerEvent) =>
            {
                service.SetHostedNetworkName("MyHotspot");
                service.SetHostedNetworkKey("12345678");
                Assert.True(service.StartHostedNetwork());

                powerEvent(PowerBroadcastStatus.Suspend);
                Assert.Equal("1", ResumeHotspot());
                // Sleep turns the radio off.
                service.StopHostedNetwork();

                powerEvent(PowerBroadcastStatus.ResumeSuspend);
                Assert.Equal((int)NativeMethods.WlanHostedNetworkState.Active, (int)service.GetHostedNetworkStatus());
                Assert.Null(ResumeHotspot());
            });
        }

        private static string ResumeHotspot()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
            {
                return (string)key?.GetValue("ResumeHotspot");
            }
        }

        /// <summary>
        /// Starts the service as Windows does and hands the test its hotspot service and its power event handler.
        /// </summary>
        private static void RunService(Action<HostedNetworkService, Action<PowerBroadcastStatus>> test)
        {
            string currentDirectory = Environment.CurrentDirectory;
            Type type = typeof(HostedNetworkService).Assembly.GetType("Midanix.Plus.Service.CoreService");
            var core = (IDisposable)Activator.CreateInstance(type, true);
            const BindingFlags NonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                type.GetMethod("OnStart", NonPublic).Invoke(core, new object[] { new string[0] });
                test((HostedNetworkService)type.GetField("service", NonPublic).GetValue(core),
                    status => type.GetMethod("OnPowerEvent", NonPublic).Invoke(core, new object[] { status }));
            }
            finally
            {
                // Closes the net.pipe host and disposes the hotspot service.
                type.GetMethod("OnShutdown", NonPublic).Invoke(core, null);
                // Mono's net.pipe listener leaves its accept waiting after Close; one connection ends it.
                foreach (string pipe in new[] { @"Midanix+\Service\HostedNetworkService", @"Midanix+\Service\HostedNetworkService\mex" })
                {
                    using (var client = new NamedPipeClientStream(pipe))
                    {
                        client.Connect(1000);
                    }
                }
                core.Dispose();
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Evritra", false);
                Environment.CurrentDirectory = currentDirectory;
            }
        }
    }
}
