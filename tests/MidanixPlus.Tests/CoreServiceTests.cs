using System;
using System.IO.Pipes;
using System.Reflection;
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
            string currentDirectory = Environment.CurrentDirectory;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("ResumeHotspot", saved, RegistryValueKind.String);
            }
            Type type = typeof(HostedNetworkService).Assembly.GetType("Midanix.Plus.Service.CoreService");
            var core = (IDisposable)Activator.CreateInstance(type, true);
            try
            {
                type.GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(core, new object[] { new string[0] });

                var service = (HostedNetworkService)type.GetField("service", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(core);
                Assert.Equal(expected, (int)service.GetHostedNetworkStatus());
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
                {
                    Assert.Equal(left, key.GetValue("ResumeHotspot"));
                }
            }
            finally
            {
                // Closes the net.pipe host and disposes the hotspot service.
                type.GetMethod("OnShutdown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(core, null);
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
