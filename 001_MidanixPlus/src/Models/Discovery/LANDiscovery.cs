/*
 * Finds and announces peers on the local network over UDP broadcast, using one port for PC peers
 * and one for mobile peers. Each Start method launches a BackgroundWorker. Advertisers broadcast
 * an Online message from one send socket per local endpoint. Listeners bind their port, drop
 * packets from the local device's own addresses or with another packet version, and answer
 * non-reply broadcasts while the matching advertiser runs; only the PC listener records peers. The
 * peers dictionary is guarded by cleanerLock and shared with a timer that drops peers silent for
 * over 30 seconds, raising DeviceStatusChanged on each addition or removal.
 */
namespace Midanix.Plus.Models.Discovery {
    using Midanix.Plus.Models.Core;
    using Midanix.Plus.Models.Interface;
    using Midanix.Plus.Models.Network;
    using Midanix.Plus.Models.Protocol;
    using Midanix.Plus.Util;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Timers;

    /// <summary>
    /// The LANDiscovery class.
    /// </summary>
    public class LANDiscovery : IDiscovery, IDisposable {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The PC udp broadcast port
        /// </summary>
        public const int pcUdpBroadcastPort = 55255;

        /// <summary>
        /// The mobile udp broadcast port
        /// </summary>
        public const int mobileUdpBroadcastPort = 55256;

        /// <summary>
        /// The udp clients
        /// </summary>
        private List<UdpClient> udpClients;

        /// <summary>
        /// Period of the cleaner timer in milliseconds; it is the same 30 seconds the timer uses as
        /// its staleness threshold, so a silent peer is dropped between 30 and 60 seconds after it
        /// was last seen.
        /// </summary>
        private const int EventInterval = 30000;

        /// <summary>
        /// The peers
        /// </summary>
        private readonly Dictionary<string, Device> peers;

        /// <summary>
        /// The synchronize lock
        /// </summary>
        private readonly object cleanerLock = new object();

        /// <summary>
        /// The pc broadcast endpoint
        /// </summary>
        private readonly IPEndPoint pcBroadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, pcUdpBroadcastPort);

        /// <summary>
        /// The mobile broadcast endpoint
        /// </summary>
        private readonly IPEndPoint mobileBroadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, mobileUdpBroadcastPort);

        /// <summary>
        /// The advertise lock
        /// </summary>
        private readonly object pcAdvertiseLock = new object();

        /// <summary>
        /// The mobile advertise lock. It is the PC one, as both advertisers set the local device's
        /// shared address before each send.
        /// </summary>
        private readonly object mobileAdvertiseLock;

        /// <summary>
        /// The advertiser worker
        /// </summary>
        private BackgroundWorker pcAdvertiseBroadcaster;

        /// <summary>
        /// The mobile advertiser worker
        /// </summary>
        private BackgroundWorker mobileAdvertiseBroadcaster;

        /// <summary>
        /// The listener worker
        /// </summary>
        private BackgroundWorker pcListenerWorker;

        /// <summary>
        /// The mobile listener worker
        /// </summary>
        private BackgroundWorker mobileListenerWorker;

        /// <summary>
        /// The listener client
        /// </summary>
        private UdpClient pcListenerClient;

        /// <summary>
        /// The mobile listener client
        /// </summary>
        private UdpClient mobileListenerClient;

        /// <summary>
        /// The disposed
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The advertising
        /// </summary>
        private bool pcAdvertising;

        /// <summary>
        /// The mobile advertising
        /// </summary>
        private bool mobileAdvertising;

        /// <summary>
        /// The listening
        /// </summary>
        private bool pcListening;

        /// <summary>
        /// The mobile listening
        /// </summary>
        private bool mobileListening;

        /// <summary>
        /// The cleaner timer
        /// </summary>
        private readonly System.Timers.Timer cleanerTimer;

        /// <summary>
        /// The trust device collection
        /// </summary>
        private ITrustDeviceCollection trustDeviceCollection;

        /// <summary>
        /// The broadcast relate local device information changed intervals
        /// </summary>
        private static readonly int[] broadcastIntervals = new[] { 2000, 4000, 8000, 15000 };

        /// <summary>
        /// The local device
        /// </summary>
        private LocalDevice localDevice;

        /// <summary>
        /// Initializes a new instance of the <see cref="LANDiscovery"/> class.
        /// </summary>
        /// <param name="localDevice">The local device.</param>
        /// <param name="trustDeviceCollection">The trust device collection.</param>
        public LANDiscovery(LocalDevice localDevice, ITrustDeviceCollection trustDeviceCollection) {
            this.peers = new Dictionary<string, Device>();
            this.localDevice = localDevice;
            this.trustDeviceCollection = trustDeviceCollection;
            // A readonly field can only be set at its declaration or in the constructor, and this
            // copy makes locking either field block the other.
            this.mobileAdvertiseLock = this.pcAdvertiseLock;
            // The test reads as (no Ethernet and no wireless) or no endpoints, because && binds
            // tighter than ||. For example, with Ethernet connected but an empty endpoint list,
            // every peer is still reported Offline and cleared.
            this.localDevice.DeviceInfoChanged += delegate(object sender, EventArgs args) {
                if (!NetworkManager.Instance.HasEthernetNetworkConnected
                    && !NetworkManager.Instance.HasWirelessNetworkConnected
                    || localDevice.IpEndPointExs.Count() == 0) {
                    lock (this.cleanerLock) {
                        if (this.peers.Count > 0) {
                            foreach (var peer in this.peers.Values) {
                                // Handlers run while cleanerLock is held, so a handler that waits
                                // on another thread taking this lock would stall discovery.
                                this.FireStatusChanged(peer, DeviceState.Offline);
                            }

                            // Cleared only after every peer has been announced, so handlers still
                            // see each device once as Offline.
                            this.peers.Clear();
                        }
                    }
                }

                // Runs whether or not peers were cleared, so sockets and advertisers are rebuilt
                // for the new endpoint list on every device info change.
                this.Reset();
            };

            this.cleanerTimer = new System.Timers.Timer(EventInterval);
            // Elapsed runs on a thread-pool thread, concurrently with the listener workers, hence
            // the lock around all access to peers.
            this.cleanerTimer.Elapsed += delegate(object sender, ElapsedEventArgs args) {
                // Read once so every peer in this pass is compared against the same instant.
                DateTime dateTimeNow = DateTime.Now;
                Monitor.Enter(this.cleanerLock);
                try {
                    var offlineDevices = new List<Device>();
                    foreach (var device in (this.peers.Values.Where(delegate(Device device) {
                        // The comparison is strictly greater than. A peer last seen at 10:00:00 is
                        // dropped at a 10:00:31 tick but kept at exactly 10:00:30.
                        return (dateTimeNow - device.LastSeen) > new TimeSpan(0, 0, 30);
                    }))) {
                        // Stale peers are gathered into a separate list because removing from
                        // peers while enumerating peers.Values would throw.
                        offlineDevices.Add(device);
                        this.FireStatusChanged(device, DeviceState.Offline);
                    }

                    foreach (var offlineDevice in (offlineDevices.Where(
                        delegate(Device device) {
                            return this.peers.ContainsKey(device.ID);
                        }))) {
                        this.peers.Remove(offlineDevice.ID);
                    }
                } finally {
                    Monitor.Exit(this.cleanerLock);
                }
            };

            // Started in the constructor, so stale-peer removal runs before any listener is
            // started and until Dispose.
            this.cleanerTimer.Start();
        }

        /// <summary>
        /// The flag makes repeated calls no-ops. Sockets must exist before the worker enumerates
        /// udpClients, which is why InitSendClients comes first.
        /// </summary>
        public void StartPCBroadcast() {
            if (this.pcAdvertising) {
                return;
            }

            this.pcAdvertising = true;
            // udpClients is shared with the mobile advertiser, so this closes and replaces the
            // sockets that advertiser is using; it picks up the new list on its next pass.
            this.InitSendClients();
            this.InitializePCBroadcaster();
        }

        public void StopPCBroadcasting() {
            if (!this.pcAdvertising) {
                return;
            }

            this.pcAdvertising = false;
            // CancelAsync only sets a flag, so the worker may keep sleeping for up to 15 seconds
            // before it exits. The Offline message below is sent at once on the caller's thread.
            this.pcAdvertiseBroadcaster.CancelAsync();
            try {
                lock (this.pcAdvertiseLock) {
                    foreach (var udpClient in this.udpClients) {
                        var localEndPoint = udpClient.Client.LocalEndPoint as IPEndPoint;
                        if (localEndPoint != null) {
                            // The local device's address is overwritten with each socket's own
                            // interface address, so receivers on each network see the address they
                            // can reach.
                            this.localDevice.IPAddress = localEndPoint.Address.ToString();
                        }

                        var message = new BroadcastMessage(this.localDevice, DeviceState.Offline, false);
                        var packetBytes = new GeneralPacket(message).ToBytes();
                        // A single catch wraps the whole loop, so an exception on one socket skips
                        // the Offline message for the remaining sockets.
                        udpClient.Send(packetBytes, packetBytes.Length, this.pcBroadcastEndpoint);
                    }
                }
            } catch {
                // ignored
            }
        }

        public void StartMobileBroadcast() {
            if (this.mobileAdvertising) {
                return;
            }

            this.mobileAdvertising = true;
            // Rebuilding the sockets here also replaces the ones the PC advertiser is sending on.
            this.InitSendClients();
            this.InitializeMobileBroadcaster();
        }

        public void StopMobileBroadcasting() {
            if (!this.mobileAdvertising) {
                return;
            }

            this.mobileAdvertising = false;
            // As on the PC side, the worker may still be inside its sleep when this returns.
            this.mobileAdvertiseBroadcaster.CancelAsync();
            try {
                lock (this.mobileAdvertiseLock) {
                    foreach (var udpClient in this.udpClients) {
                        var localEndPoint = udpClient.Client.LocalEndPoint as IPEndPoint;
                        if (localEndPoint != null) {
                            this.localDevice.IPAddress = localEndPoint.Address.ToString();
                        }

                        var message = new BroadcastMessage(this.localDevice, DeviceState.Offline, false);
                        var packetBytes = new GeneralPacket(message).ToBytes();
                        udpClient.Send(packetBytes, packetBytes.Length, this.mobileBroadcastEndpoint);
                    }
                }
            } catch {
                // ignored
            }
        }

        public void StartPCListen() {
            if (this.pcListening) {
                return;
            }

            this.pcListening = true;
            this.pcListenerWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            this.pcListenerWorker.DoWork += delegate(object sender, DoWorkEventArgs args) {
                var worker = sender as BackgroundWorker;
                if (worker == null) {
                    return;
                }

                // The socket is created on the worker thread and published through the field so
                // StopPCListening can close it. If Stop runs before this assignment, the
                // null-conditional close does nothing.
                this.pcListenerClient = new UdpClient() { ExclusiveAddressUse = false };
                // ReuseAddress lets this socket, bound to any address, share the port with the
                // send sockets that InitSendClients binds to specific addresses on the same port.
                this.pcListenerClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                this.pcListenerClient.Client.Bind(new IPEndPoint(IPAddress.Any, pcUdpBroadcastPort));
                var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                while (!worker.CancellationPending) {
                    try {
                        // Receive blocks. Closing the client from StopPCListening makes it throw,
                        // the catch swallows that, and the loop then sees CancellationPending and
                        // ends.
                        var packetBytes = this.pcListenerClient.Receive(ref remoteEndPoint);
                        if (!localDevice.IpEndPointExs.Any()) {
                            continue;
                        }

                        // Broadcasts are also received by their sender, so packets from any of the
                        // local device's own addresses are dropped.
                        if (localDevice.IpEndPointExs.Any(endpoint => endpoint.IpEndPoint.Address.Equals(remoteEndPoint.Address))) {
                            continue;
                        }

                        // The sender's source port is replaced with the PC discovery port, so both
                        // the recorded Device endpoint and the reply use that port.
                        remoteEndPoint.Port = pcUdpBroadcastPort;
                        var header = PacketHeader.Parse(packetBytes);
                        if (header.Version != PacketHeader.PacketVersion) {
                            continue;
                        }

                        // The payload is UTF-8 JSON that follows a fixed-length header.
                        var jsonText = Encoding.UTF8.GetString(packetBytes, PacketHeader.Length, packetBytes.Length - PacketHeader.Length);
                        var message = Convertor.FromJson<BroadcastMessage>(jsonText);
                        if (message != null && message.MsgType == MessageType.Broadcast) {
                            var device = Device.FromMessage(message, remoteEndPoint);
                            // A reply sets IsBack, and replies are never answered, which stops two
                            // advertising PCs from replying to each other without end. The reply
                            // is unicast to the sender.
                            if (this.pcAdvertising && !message.IsBack) {
                                var reply = new BroadcastMessage(this.localDevice, DeviceState.Online, true);
                                packetBytes = new GeneralPacket(reply).ToBytes();
                                this.pcListenerClient.Send(packetBytes, packetBytes.Length, remoteEndPoint);
                            }

                            // An Online message from a mobile device or with the local ID is
                            // ignored. Offline messages go through regardless of type, and only
                            // remove a device already in peers.
                            if (message.State == DeviceState.Online) {
                                // Only process PC type device.
                                if (device.Type == DeviceType.Mobile || device.ID.Equals(this.localDevice.ID)) {
                                    continue;
                                }

                                this.HandleStatusChanged(device, DeviceState.Online);
                            } else {
                                this.HandleStatusChanged(device, DeviceState.Offline);
                            }
                        }
                    } catch {
                    }
                }
            };

            // The worker's loop stops only through StopPCListening. Any malformed packet or socket
            // error is swallowed, and the loop goes on.
            this.pcListenerWorker.RunWorkerAsync();
        }

        public void StopPCListening() {
            if (!this.pcListening) {
                return;
            }

            this.pcListening = false;
            this.pcListenerWorker.CancelAsync();
            // Closing the socket is what unblocks the pending Receive so the cancellation flag can
            // be observed.
            this.pcListenerClient?.Close();
        }

        public void StartMobileListen() {
            if (this.mobileListening) {
                return;
            }

            this.mobileListening = true;
            this.mobileListenerWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            this.mobileListenerWorker.DoWork += delegate(object sender, DoWorkEventArgs args) {
                var worker = sender as BackgroundWorker;
                if (worker == null) {
                    return;
                }

                this.mobileListenerClient = new UdpClient() { ExclusiveAddressUse = false };
                this.mobileListenerClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                this.mobileListenerClient.Client.Bind(new IPEndPoint(IPAddress.Any, mobileUdpBroadcastPort));
                var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                while (!worker.CancellationPending) {
                    try {
                        var packetBytes = this.mobileListenerClient.Receive(ref remoteEndPoint);
                        if (!localDevice.IpEndPointExs.Any()) {
                            continue;
                        }

                        if (localDevice.IpEndPointExs.Any(endpoint => endpoint.IpEndPoint.Address.Equals(remoteEndPoint.Address))) {
                            continue;
                        }

                        // Unlike the PC listener, the source port is kept, so the reply goes back
                        // to whatever port the mobile sent from.
                        var header = PacketHeader.Parse(packetBytes);
                        if (header.Version != PacketHeader.PacketVersion) {
                            continue;
                        }

                        var jsonText = Encoding.UTF8.GetString(packetBytes, PacketHeader.Length, packetBytes.Length - PacketHeader.Length);
                        var message = Convertor.FromJson<BroadcastMessage>(jsonText);
                        // This listener only answers. It never calls HandleStatusChanged, so
                        // mobile senders never enter peers or raise DeviceStatusChanged.
                        if (message != null && message.MsgType == MessageType.Broadcast) {
                            Device.FromMessage(message, remoteEndPoint);
                            if (this.mobileAdvertising && !message.IsBack) {
                                message = new BroadcastMessage(this.localDevice, DeviceState.Online, true);
                                packetBytes = new GeneralPacket(message).ToBytes();
                                this.mobileListenerClient.Send(packetBytes, packetBytes.Length, remoteEndPoint);
                            }
                        }
                    } catch {
                    }
                }
            };

            this.mobileListenerWorker.RunWorkerAsync();
        }

        public void StopMobileListening() {
            if (!this.mobileListening) {
                return;
            }

            this.mobileListening = false;
            this.mobileListenerWorker.CancelAsync();
            this.mobileListenerClient?.Close();
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing) {
            if (!this.disposed) {
                if (disposing) {
                    // The timer is disposed first so no cleanup pass runs during teardown. The
                    // broadcasters are stopped before CleanUp so their Offline messages go out on
                    // sockets that are still open.
                    this.cleanerTimer.Dispose();
                    this.StopPCBroadcasting();
                    this.StopMobileBroadcasting();
                    this.StopPCListening();
                    this.StopMobileListening();
                    this.CleanUp();
                }

                this.disposed = true;
            }
        }
        /// <summary>
        /// Clearing the flags forces the Start methods past their guards. Sockets are rebuilt and a
        /// fresh advertiser starts, with its interval schedule back at 2 seconds. PC advertising
        /// restarts only while there are no trusted devices; mobile advertising always restarts.
        /// </summary>
        public void Reset() {
            if (this.trustDeviceCollection.TrustDevices.Count() == 0) {
                pcAdvertising = false;
                StartPCBroadcast();
            }

            mobileAdvertising = false;
            StartMobileBroadcast();
        }

        /// <summary>
        /// Raised on the timer, listener or device-change thread, always while cleanerLock is held.
        /// </summary>
        public event Action<Device, DeviceState> DeviceStatusChanged;

        /// <summary>
        /// Cleans up.
        /// </summary>
        public void CleanUp() {
            // Closes the send sockets but keeps the list, so a later broadcaster would still
            // enumerate closed sockets until InitSendClients rebuilds it.
            if (this.udpClients != null)
                this.udpClients.ForEach(c => c.Close());
        }

        /// <summary>
        /// Fires the status changed.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="status">The status.</param>
        private void FireStatusChanged(Device device, DeviceState status) {
            if (device != null) {
                if (this.DeviceStatusChanged != null) {
                    this.DeviceStatusChanged(device, status);
                }
            }
        }

        /// <summary>
        /// Handles the status changed.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="status">The status.</param>
        private void HandleStatusChanged(Device device, DeviceState status) {
            lock (this.cleanerLock) {
                // Checked under the lock. Invalid devices change nothing and raise no event.
                if (!Device.IsValidDevice(device)) {
                    return;
                }

                switch (status) {
                    case DeviceState.Offline:
                        if (this.peers.ContainsKey(device.ID)) {
                            var offlineDevice = this.peers[device.ID];
                            // The stored instance is reported, not the one parsed from the packet.
                            this.FireStatusChanged(offlineDevice, DeviceState.Offline);
                            this.peers.Remove(offlineDevice.ID);
                        }
                        break;
                    case DeviceState.Online:
                        if (!this.peers.ContainsKey(device.ID)) {
                            // Only the first sighting raises Online. Later sightings update the
                            // stored device in place and refresh LastSeen, which keeps the cleaner
                            // timer from dropping it, and raise no event.
                            this.peers.Add(device.ID, device);
                            this.FireStatusChanged(device, DeviceState.Online);
                        } else {
                            this.peers[device.ID].AssignBy(device);
                            this.peers[device.ID].LastSeen = DateTime.Now;
                        }

                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Initializes the broadcaster.
        /// </summary>
        private void InitializePCBroadcaster() {
            // The old worker only gets a cancel flag and finishes its current sleep. It may send
            // one more round before exiting, overlapping briefly with the new worker.
            if (this.pcAdvertiseBroadcaster != null) {
                this.pcAdvertiseBroadcaster.CancelAsync();
            }

            this.pcAdvertiseBroadcaster = new BackgroundWorker() { WorkerSupportsCancellation = true };
            this.pcAdvertiseBroadcaster.DoWork += delegate(object sender, DoWorkEventArgs args) {
                var worker = sender as BackgroundWorker;
                if (worker == null) {
                    return;
                }

                var broadcastIndex = 0;

                while (!worker.CancellationPending) {
                    try {
                        Monitor.Enter(this.pcAdvertiseLock);
                        foreach (var udpClient in this.udpClients) {
                            var localEndPoint = udpClient.Client.LocalEndPoint as IPEndPoint;
                            if (localEndPoint != null) {
                                this.localDevice.IPAddress = localEndPoint.Address.ToString();
                            }

                            var message = new BroadcastMessage(this.localDevice, DeviceState.Online, false);
                            var packetBytes = new GeneralPacket(message).ToBytes();
                            udpClient.Send(
                                packetBytes,
                                packetBytes.Length,
                                this.pcBroadcastEndpoint);
                        }
                    } catch {
                        // ignored
                    } finally {
                        Monitor.Exit(this.pcAdvertiseLock);
                    }

                    // Sends happen at 0, 2, 6, 14 and 29 seconds, then every 15 seconds, because
                    // the index is clamped to the last interval.
                    Thread.Sleep(broadcastIntervals[broadcastIndex]);
                    broadcastIndex += 1;

                    if (broadcastIndex >= broadcastIntervals.Length) {
                        broadcastIndex = broadcastIntervals.Length - 1;
                    }

                }
            };

            this.pcAdvertiseBroadcaster.RunWorkerAsync();
        }

        /// <summary>
        /// Initializes the broadcaster.
        /// </summary>
        private void InitializeMobileBroadcaster() {
            if (this.mobileAdvertiseBroadcaster != null) {
                this.mobileAdvertiseBroadcaster.CancelAsync();
            }

            this.mobileAdvertiseBroadcaster = new BackgroundWorker() { WorkerSupportsCancellation = true };
            this.mobileAdvertiseBroadcaster.DoWork += delegate(object sender, DoWorkEventArgs args) {
                var worker = sender as BackgroundWorker;
                if (worker == null) {
                    return;
                }

                var broadcastIndex = 0;

                while (!worker.CancellationPending) {
                    try {
                        Monitor.Enter(this.mobileAdvertiseLock);
                        foreach (var udpClient in this.udpClients) {
                            var localEndPoint = udpClient.Client.LocalEndPoint as IPEndPoint;
                            if (localEndPoint != null) {
                                this.localDevice.IPAddress = localEndPoint.Address.ToString();
                            }

                            var message = new BroadcastMessage(this.localDevice, DeviceState.Online, false);
                            var packetBytes = new GeneralPacket(message).ToBytes();
                            // This endpoint is equal to mobileBroadcastEndpoint, built anew on
                            // each send.
                            udpClient.Send(packetBytes, packetBytes.Length, new IPEndPoint(IPAddress.Broadcast, mobileUdpBroadcastPort));
                        }
                    } catch {
                        // ignored
                    } finally {
                        Monitor.Exit(this.mobileAdvertiseLock);
                    }

                    Thread.Sleep(broadcastIntervals[broadcastIndex]);
                    // Sends happen at 0, 2, 6 and 14 seconds. After the fourth sleep of 15 seconds
                    // the index reaches 4 and the worker ends at about 29 seconds, unlike the PC
                    // broadcaster, which never stops on its own.
                    if (++broadcastIndex >= broadcastIntervals.Length) {
                        break;
                    }
                }
            };

            this.mobileAdvertiseBroadcaster.RunWorkerAsync();
        }

        /// <summary>
        /// Initializes the send clients.
        /// </summary>
        private void InitSendClients() {
            var ipEndPointList = this.localDevice.IpEndPointExs;
            if (this.udpClients != null) {
                // The old sockets are closed before the list is replaced, which also ends any send
                // in flight on them; the broadcast loops' catch absorbs that.
                this.udpClients.ForEach(c => c.Close());
            }

            this.udpClients = new List<UdpClient>();
            foreach (var ipEndPoint in ipEndPointList) {
                try {
                    var client = new UdpClient();
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    // The Broadcast option is required for a send to IPAddress.Broadcast to
                    // succeed.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    // Binding each socket to one interface address fixes the source address of its
                    // broadcasts. ReuseAddress lets it share the PC port with the listener, even
                    // for the mobile advertiser.
                    client.Client.Bind(new IPEndPoint(ipEndPoint.IpEndPoint.Address, pcUdpBroadcastPort));
                    this.udpClients.Add(client);
                } catch {
                }
            }
        }
    }
}
