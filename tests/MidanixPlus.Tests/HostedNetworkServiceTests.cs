/*
 * Drives the hotspot service directly, one service per test, which Dispose releases before the
 * saved current directory is put back. One test runs a full cycle: the unset status, then setting
 * a name and key, starting, reading both values back and stopping, with the status moving to
 * Active and then Idle. The other test checks that a null, too short or too long name or key
 * throws the matching argument exception.
 */
using System;
using Midanix.Plus.Foundation.Native;
using Midanix.Plus.Service;
using Xunit;

namespace Midanix.Plus.Tests
{
    /// <summary>
    /// The hotspot service over 004's manager and the Wi-Fi Direct device stand-in.
    /// </summary>
    public class HostedNetworkServiceTests : IDisposable
    {
        // The service moves the current directory to the entry assembly's folder; it is put back after.
        private readonly string currentDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets a fresh
        /// service and Dispose runs after each one.
        /// </summary>
        private readonly HostedNetworkService service = new HostedNetworkService();

        public void Dispose()
        {
            service.Dispose();
            Environment.CurrentDirectory = currentDirectory;
        }

        [Fact]
        public void StartsAndStopsTheHotspotWithTheGivenNameAndKey()
        {
            // Before any start the status is the enum cast of -1, which is not a named state.
            Assert.Equal((NativeMethods.WlanHostedNetworkState)(-1), service.GetHostedNetworkStatus());
            service.SetHostedNetworkName("MyHotspot");
            service.SetHostedNetworkKey("12345678");

            Assert.True(service.StartHostedNetwork());
            Assert.Equal(NativeMethods.WlanHostedNetworkState.Active, service.GetHostedNetworkStatus());
            Assert.Equal("MyHotspot", service.GetHostedNetworkName());
            Assert.Equal("12345678", service.GetHostedNetworkKey());

            Assert.True(service.StopHostedNetwork());
            Assert.Equal(NativeMethods.WlanHostedNetworkState.Idle, service.GetHostedNetworkStatus());
        }

        [Theory]
        [InlineData(true, -1, typeof(ArgumentNullException))]
        [InlineData(true, 0, typeof(ArgumentOutOfRangeException))]
        [InlineData(true, 33, typeof(ArgumentOutOfRangeException))]
        [InlineData(false, -1, typeof(ArgumentNullException))]
        [InlineData(false, 7, typeof(ArgumentOutOfRangeException))]
        [InlineData(false, 64, typeof(ArgumentOutOfRangeException))]
        public void RejectsNamesAndKeysOutsideTheirByteLimits(bool name, int bytes, Type expected)
        {
            // A negative count stands for null; otherwise the string holds that many one-byte 'a'
            // characters, so the rows test a 0- and 33-byte name and a 7- and 64-byte key.
            string value = bytes < 0 ? null : new string('a', bytes);

            // The cast to Action gives the conditional expression a type that both lambdas can
            // convert to.
            Assert.Throws(expected, name ? (Action)(() => service.SetHostedNetworkName(value)) : () => service.SetHostedNetworkKey(value));
        }
    }
}
