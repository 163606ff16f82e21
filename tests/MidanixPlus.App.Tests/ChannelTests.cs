using Midanix.Plus.Models.Channel;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Security;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// The PC side gets its cipher as ChannelManager gives it to a phone link: the first
        /// packet is decrypted on trial, then again after Reset. A phone that closes its end
        /// faults the PC's channel.
        /// </summary>
        [Fact]
        public void AesSicChannelsCarryGeneralAndFileDataBothWays()
        {
            byte[] key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            // Port 0 makes the system pick a free port; the phone connects to the one read back
            // from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var phoneClient = new TcpClient();
            phoneClient.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var pcClient = listener.AcceptTcpClient();
            // Only one connection is needed, so the listener stops after the accept; the accepted
            // socket stays open.
            listener.Stop();

            // Only the phone gets its cipher up front; the PC's comes from FirstPacketArrived
            // below.
            var phone = new SocketChannel(phoneClient, true) { AesSic = new AesSic(key) };
            var pc = new SocketChannel(pcClient, false);
            // A fresh AesSic built from the same key as the phone's decrypts the first packet, and
            // PacketHeader.Parse reads the result; the handler then returns that cipher.
            pc.FirstPacketArrived += bytes =>
            {
                var aes = new AesSic(key);
                PacketHeader.Parse(aes.Decrypt(bytes));
                return aes;
            };
            var pcFaulted = new ManualResetEventSlim();
            pc.SocketFaulted += pcFaulted.Set;
            // Both channels feed one queue, so each round takes exactly two items in send order:
            // the command JSON, then "name.txt:1,2,3".
            var received = new BlockingCollection<string>();
            foreach (var channel in new[] { phone, pc })
            {
                channel.RegisterHandler(MessageType.Accept, json => received.Add(json));
                // The cast selects the RegisterHandler overload whose handler receives a
                // DataMessage rather than JSON text.
                channel.RegisterHandler(MessageType.FileData, (Action<DataMessage>)(m =>
                    received.Add(((FileDataMessage)m).FileName + ":" + string.Join(",", ((FileDataMessage)m).Data))));
                channel.Start();
            }
            try
            {
                // Each round is checked before the next sender starts, so the two items taken in a
                // round come from that round's sender.
                foreach (var (sender, name) in new[] { (phone, "phone"), (pc, "pc") })
                {
                    sender.SendCommand(new AcceptMessage { ID = name, RunToken = "token" });
                    sender.SendData(new FileDataMessage("context", "file", "", name + ".txt")
                    {
                        Data = new byte[] { 1, 2, 3 }, BuffLength = 3, FileLength = 3
                    });
                    Assert.True(received.TryTake(out string json, 10000));
                    // The expected text fixes the JSON as the channel writes it: runToken before
                    // id, with camel-case keys.
                    Assert.Equal("{\"runToken\":\"token\",\"id\":\"" + name + "\"}", json);
                    Assert.True(received.TryTake(out string data, 10000));
                    Assert.Equal(name + ".txt:1,2,3", data);
                }
                phone.Close();
                Assert.True(pcFaulted.Wait(10000));
            }
            finally
            {
                phone.Close();
                pc.Close();
            }
        }

        /// <summary>
        /// Nobody listens on the desktop channel port of 127.0.0.1: each attempt is refused, the
        /// channel has no remote end and faults as soon as it starts.
        /// </summary>
        [Fact]
        public void RefusedConnectionGivesAChannelThatFaults()
        {
            var channel = new ChannelManager(null, null).CreateChannel(new Device { IPAddress = "127.0.0.1", Type = DeviceType.Desktop }, true);
            var faulted = new ManualResetEventSlim();
            channel.SocketFaulted += faulted.Set;
            channel.Start();

            Assert.Null(channel.RemoteEndPoint);
            Assert.True(faulted.Wait(10000));
        }

        /// <summary>
        /// Cancel in the connecting dialog stops that connection only: the next one connects.
        /// </summary>
        [Fact]
        public void CancelledConnectionDoesNotStopTheNextOne()
        {
            var manager = new ChannelManager(null, null);
            // The cancel comes before any connection exists; the CreateChannel below must still
            // connect.
            manager.CancelConnect();
            var listener = new TcpListener(IPAddress.Loopback, 51689);
            listener.Start();
            try
            {
                var channel = manager.CreateChannel(new Device { IPAddress = "127.0.0.1", Type = DeviceType.Desktop }, true);
                // The listener never calls Accept, yet the TCP handshake completes into its
                // backlog, so the channel gets a remote end.
                Assert.NotNull(channel.RemoteEndPoint);
                channel.Close();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
