using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Discovery;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    /// <summary>
    /// A peer on 127.0.0.1 sends its broadcasts straight to the PC port. This PC's one address is an
    /// IPv6 documentation address: the listener takes 127.0.0.1 for another machine, and the
    /// advertiser's IPv4 send sockets cannot bind to it, so its replies stay on 127.0.0.1 and
    /// nothing is broadcast.
    /// </summary>
    public class DiscoveryTests : IDisposable
    {
        private readonly Configuration config;
        private readonly LocalDevice local;
        private readonly LANDiscovery discovery;
        private readonly UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly BlockingCollection<string> seen = new BlockingCollection<string>();

        public DiscoveryTests()
        {
            Settings.Default.FirstRun = false;
            config = new Configuration();
            local = new LocalDevice(config);
            local._IpEndPointExs = new[] { new EndPointEx("2001:db8::1") };
            discovery = new LANDiscovery(local, new PeerMobileIDManager(null));
            // Only the test's own peer counts; the listener is bound to every interface.
            discovery.DeviceStatusChanged += (device, state) =>
            {
                if (device.IPAddress == "127.0.0.1")
                    seen.Add(device.ID + ":" + state);
            };
            discovery.StartPCListen();
            // Advertising, the listener answers each peer broadcast that is not itself a reply.
            discovery.StartPCBroadcast();
        }

        public void Dispose()
        {
            discovery.Dispose();
            peer.Close();
        }

        /// <summary>
        /// Sends the datagrams in turn, again every 100 ms until the listener (bound by its worker)
        /// reports a change, and gives that change.
        /// </summary>
        private string SendUntilSeen(params BroadcastMessage[] messages)
        {
            for (int round = 0; round < 50; round++)
            {
                foreach (var message in messages)
                    Send(message);
                if (seen.TryTake(out string change, 100))
                    return change;
            }
            return null;
        }

        private void Send(BroadcastMessage message)
        {
            byte[] bytes = new GeneralPacket(message).ToBytes();
            peer.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, LANDiscovery.pcUdpBroadcastPort));
        }

        private static BroadcastMessage Peer(string id, string name, DeviceType type, DeviceState state)
        {
            return new BroadcastMessage(new Device { ID = id, UserName = name, Type = type }, state);
        }

        [Fact]
        public void PeerIsSeenOnItsOnlineBroadcastAndDroppedOnItsOffline()
        {
            Assert.Equal("pc-1:Online", SendUntilSeen(Peer("pc-1", "Desk", DeviceType.Desktop, DeviceState.Online)));
            Assert.Equal("pc-1:Offline", SendUntilSeen(Peer("pc-1", "Desk", DeviceType.Desktop, DeviceState.Offline)));
        }

        /// <summary>
        /// Each ignored broadcast goes just before a valid one on the same socket, so it has been
        /// handled when the valid one is reported. (Enum names as text: Mono misreads "Midanix+"
        /// in attribute type names.)
        /// </summary>
        [Theory]
        [InlineData("phone-1", "Phone", "Mobile", "Online")]
        [InlineData("pc-2", "", "Desktop", "Online")]
        [InlineData("pc-3", "Desk", "Desktop", "Offline")]
        public void PhonesNamelessAndUnknownOfflineBroadcastsChangeNothing(string id, string name, string type, string state)
        {
            var ignored = Peer(id, name, (DeviceType)Enum.Parse(typeof(DeviceType), type), (DeviceState)Enum.Parse(typeof(DeviceState), state));

            Assert.Equal("pc-1:Online", SendUntilSeen(ignored, Peer("pc-1", "Desk", DeviceType.Desktop, DeviceState.Online)));
        }

        /// <summary>
        /// The addresses go, and while the peers are dropped (its handler takes a moment) another
        /// PC's broadcast arrives: it is added after the drop, not during it.
        /// </summary>
        [Fact]
        public void ABroadcastArrivingWhilePeersAreDroppedIsAddedAfterwards()
        {
            Assert.Equal("pc-1:Online", SendUntilSeen(Peer("pc-1", "Desk", DeviceType.Desktop, DeviceState.Online)));
            var addresses = local._IpEndPointExs;
            discovery.DeviceStatusChanged += (device, state) =>
            {
                if (device.ID == "pc-1")
                {
                    local._IpEndPointExs = addresses;
                    Send(Peer("pc-2", "Laptop", DeviceType.Desktop, DeviceState.Online));
                    Thread.Sleep(500);
                }
            };
            local._IpEndPointExs = new List<EndPointEx>();

            // Off the test's thread, as address changes come: the restarted advertisers would
            // otherwise count as the test's pending work.
            Exception error = null;
            var change = new Thread(() => error = Record.Exception(() => config.TriggerOnUserInfoChanged()));
            change.Start();
            change.Join();
            Assert.Null(error);

            Assert.True(seen.TryTake(out string dropped, 1000));
            Assert.Equal("pc-1:Offline", dropped);
            Assert.True(seen.TryTake(out string added, 1000));
            Assert.Equal("pc-2:Online", added);
        }

        /// <summary>
        /// A handler that throws on the expiry of a silent peer (the first run is 30 s after start)
        /// does not stop later broadcasts being handled.
        /// </summary>
        [Fact]
        public void BroadcastsAreStillHandledAfterAHandlerThrowsOnExpiry()
        {
            discovery.DeviceStatusChanged += (device, state) =>
            {
                if (state == DeviceState.Online)
                    device.LastSeen = DateTime.Now.AddMinutes(-1);
                else
                    throw new InvalidOperationException();
            };
            Assert.Equal("pc-1:Online", SendUntilSeen(Peer("pc-1", "Desk", DeviceType.Desktop, DeviceState.Online)));

            Assert.True(seen.TryTake(out string expired, 35000));
            Assert.Equal("pc-1:Offline", expired);
            Assert.Equal("pc-2:Online", SendUntilSeen(Peer("pc-2", "Laptop", DeviceType.Desktop, DeviceState.Online)));
        }
    }
}
