/*
 * Moves fixed-size packets to and from a peer over one TcpClient with three background workers:
 * one reads frames from the socket, one dispatches queued incoming packets to registered handlers,
 * and one writes queued outgoing packets. While AesSic is null, traffic is plaintext and incoming
 * General packets are handled straight from the read thread. Once FirstPacketArrived supplies a
 * key, frames are decrypted on arrival and encrypted on sending. Start must run first, since it
 * creates the timers and sets the Running state the queued senders require. Socket errors and
 * silence past the timeout go through OnFault, which closes the channel and raises SocketFaulted.
 */
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Security;
using Midanix.Plus.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Midanix.Plus.Models.Channel
{
    public class SocketChannel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Given the first frame read; the subscriber returns the AesSic for the session, or null
        /// to fault the channel. It is consulted once, and only if subscribed when that frame
        /// arrives.
        /// </summary>
        public event Func<byte[], AesSic> FirstPacketArrived;

        private BackgroundWorker _receiveWorker;
        private BackgroundWorker _readWorker;
        private BackgroundWorker _sendWorker;

        /// <summary>
        /// Wake the dispatch and send workers after something is queued; Close sets both so a
        /// worker blocked in WaitOne can see its cancellation and exit.
        /// </summary>
        private readonly AutoResetEvent _receiveSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent _sendSignal = new AutoResetEvent(false);

        private readonly TcpClient _tcpClient;
        /// <summary>
        /// One JSON handler per MessageType, used both for queued General packets and for plaintext
        /// packets during the password check.
        /// </summary>
        private readonly IDictionary<MessageType, Action<string>> messageHandlers = new Dictionary<MessageType, Action<string>>();
        private Action<DataMessage> HandleDataMessage;
        private Action<DataMessage> HandleThumbnailMessage;
        private Action<DataMessage> HandleSMSImageMessage;
        private Action<byte[]> HandleNotificationMessage;
        private Action<string, int> HandleItemTransferChanged;
        private Func<string, bool> PreCheckItemState;

        /// <summary>
        /// Enqueue can refuse a packet, so the data paths retry every millisecond until it is
        /// accepted; only SendHeartBeat gives up on refusal.
        /// </summary>
        private readonly MessageQueue _SendQueue = new MessageQueue();
        private readonly MessageQueue _ReceivedQueue = new MessageQueue();

        private State _state;

        /// <summary>
        /// Null means plaintext: EncryptoPacket and DecryptoPacket pass bytes through, and
        /// ReceiveMessageProc routes frames to HandlePasswordCheckData.
        /// </summary>
        internal AesSic AesSic;
        internal Action SocketFaulted;
        /// <summary>
        /// Both are in milliseconds: a heartbeat chance every 10 s, and a fault after 30 s with no
        /// frame received, counted once the timers have started.
        /// </summary>
        private int _heartBeatInterval = 10000;
        private int _timerOutInterval = 30000;
        private Timer _heartBeatTimer;
        private Timer _timeOutTimer;

        private bool _isConnectionInitiator;

        /// <summary>
        /// Cleared once FirstPacketArrived has been consulted, so the key callback runs for the
        /// first frame only.
        /// </summary>
        private bool firstPacket = true;

        public SocketChannel(TcpClient client, bool isConnectionInitiator)
        {
            _tcpClient = client;
            _isConnectionInitiator = isConnectionInitiator;
        }

        public bool IsAvailable
        {
            get
            {
                return _state == State.Running;
            }
        }

        /// <summary>
        /// Fires only if no frame has restarted the timer for a full interval; ignored once the
        /// channel has left Running.
        /// </summary>
        private void _timeOutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_state == State.Running)
            {
                OnFault();
            }
        }

        /// <summary>
        /// A heartbeat is queued only when IsMessageQueueAvailable is false, the same condition
        /// under which the send worker stops draining the queue.
        /// </summary>
        private void _heartBeatTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!_SendQueue.IsMessageQueueAvailable)
                SendHeartBeat();
        }

        /// <summary>
        /// Null when the client or its socket is gone, or when the endpoint is not an IPEndPoint.
        /// </summary>
        internal IPEndPoint RemoteEndPoint
        {
            get { return _tcpClient?.Client?.RemoteEndPoint as IPEndPoint; }
        }

        internal IPEndPoint LocalEndPoint
        {
            get { return _tcpClient?.Client?.LocalEndPoint as IPEndPoint; }
        }

        /// <summary>
        /// Leaves the notification, transfer-progress and pre-check callbacks in place; only the
        /// JSON handlers and the three DataMessage handlers are removed.
        /// </summary>
        public void UnregisterAllHandlers()
        {
            messageHandlers.Clear();

            HandleDataMessage = null;
            HandleThumbnailMessage = null;
            HandleSMSImageMessage = null;
        }

        /// <summary>
        /// A later registration for the same type replaces the earlier one.
        /// </summary>
        public void RegisterHandler(MessageType type, Action<string> action)
        {
            if (!messageHandlers.ContainsKey(type))
            {
                messageHandlers.Add(type, action);
            }
            else
            {
                messageHandlers[type] = action;
            }
        }


        /// <summary>
        /// Only Notification is accepted; any other type is ignored without error.
        /// </summary>
        public void RegisterHandler(MessageType type, Action<byte[]> action)
        {
            switch (type)
            {
                case MessageType.Notification:
                    HandleNotificationMessage = action;
                    break;
            }
        }

        /// <summary>
        /// Unlike the byte[] overload, an unsupported type throws ArgumentException.
        /// </summary>
        public void RegisterHandler(MessageType type, Action<DataMessage> action)
        {
            switch (type)
            {
                case MessageType.FileData:
                    HandleDataMessage = action;
                    break;
                case MessageType.Thumbnail:
                    HandleThumbnailMessage = action;
                    break;
                case MessageType.SMSImage:
                    HandleSMSImageMessage = action;
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        public void RegisterItemTransferChanged(Action<string, int> action)
        {
            HandleItemTransferChanged = action;
        }

        public void RegisterPreCheckItemState(Func<string, bool> func)
        {
            PreCheckItemState = func;
        }

        /// <summary>
        /// Does nothing unless Running. The packet is queued for the send worker, which encrypts it
        /// once AesSic is set, and the caller blocks while the queue refuses it.
        /// </summary>
        public void SendCommand(Message msg)
        {
            if (_state != State.Running)
                return;

            var packet = new GeneralPacket(msg);
            while (!_SendQueue.Enqueue(packet))
            {
                Thread.Sleep(1);
            }
            _sendSignal.Set();

            // The heartbeat and timeout timers start with the first command sent, not in Start, so
            // silence is only timed after this side has sent a command.
            if (!_heartBeatTimer.Enabled)
            {
                _heartBeatTimer.Start();
                _timeOutTimer.Start();
            }
        }

        /// <summary>
        /// Marks the packet as Data so the send worker applies the pre-check and progress report;
        /// unlike SendCommand, it never starts the timers.
        /// </summary>
        public void SendData(FileDataMessage msg)
        {
            if (_state != State.Running)
                return;

            DataPacket packet = new DataPacket(msg);
            packet.Header.PacketType = PacketType.Data;
            while (!_SendQueue.Enqueue(packet))
            {
                Thread.Sleep(1);
            }
            _sendSignal.Set();
        }


        /// <summary>
        /// Bypasses the queue, the encryption and the Running check, writing synchronously on the
        /// caller's thread; a send error faults the channel.
        /// </summary>
        public void SendPasswordCheckMessage(Message msg)
        {
            var packet = new GeneralPacket(msg);
            try
            {
                _tcpClient.Client.Send(packet.ToBytes());
            }
            catch (Exception err)
            {
                Logger.Error(err, "SendPasswordCheckMessage:Caught expected exception ");
                OnFault();
            }
        }

        /// <summary>
        /// Unlike the other senders, a refused heartbeat is simply skipped.
        /// </summary>
        private void SendHeartBeat()
        {
            if (_state != State.Running)
                return;

            HeartbeatPacket packet = new HeartbeatPacket();
            if (this._SendQueue.Enqueue(packet))
            {
                this._sendSignal.Set();
            }
        }

        /// <summary>
        /// Workers start before the state becomes Running; until then the queued senders return
        /// without queueing, and OnFault still accepts the Idle state.
        /// </summary>
        internal void Start()
        {
            _receiveWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            _receiveWorker.DoWork += HandleReceiveMsgProc;
            _receiveWorker.RunWorkerAsync();

            _readWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            _readWorker.DoWork += ReceiveMessageProc;
            _readWorker.RunWorkerAsync();

            _sendWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            _sendWorker.DoWork += SendMessageProc;
            _sendWorker.RunWorkerAsync();

            _heartBeatTimer = new Timer(_heartBeatInterval);
            _heartBeatTimer.Elapsed += _heartBeatTimer_Elapsed;
            _heartBeatTimer.AutoReset = true;

            _timeOutTimer = new Timer(_timerOutInterval);
            _timeOutTimer.Elapsed += _timeOutTimer_Elapsed;
            _timeOutTimer.AutoReset = true;

            _state = State.Running;
        }

        /// <summary>
        /// Only a Running channel closes. Setting Closing first makes OnFault calls from the
        /// workers return early while the shutdown is under way.
        /// </summary>
        internal void Close()
        {
            if (_state != State.Running)
                return;

            _state = State.Closing;

            _SendQueue.Clear();
            _ReceivedQueue.Clear();

            _readWorker.CancelAsync();
            _sendWorker.CancelAsync();
            _receiveWorker.CancelAsync();

            // Wakes the two workers that may be waiting so they observe CancellationPending; the
            // read worker is released by closing the client below.
            _sendSignal.Set();
            _receiveSignal.Set();

            _timeOutTimer?.Stop();
            _heartBeatTimer?.Stop();

            try
            {
                _tcpClient?.Close();
            }
            catch  // 重复Close，直接捕获不进行处理
            {
            }

            _state = State.Closed;
        }

        /// <summary>
        /// Drains the send queue, then waits for _sendSignal. A send failure, including a null from
        /// EncryptoPacket that makes Socket.Send throw, faults the channel and ends this worker.
        /// </summary>
        private void SendMessageProc(object sender, DoWorkEventArgs args)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null)
                return;
            PacketBase packet = null;
            while (!worker.CancellationPending)
            {
                while (_SendQueue.IsMessageQueueAvailable && this._SendQueue.TryDequeue(out packet))
                {
                    try
                    {
                        if (packet.Header.PacketType == PacketType.Data &&
                           packet.Header.MsgType == MessageType.FileData)
                        {
                            FileDataMessage message = (FileDataMessage)((DataPacket)packet).Body;
                            // A file chunk whose item fails the pre-check is dropped, not sent,
                            // and no progress is reported for it.
                            if (PreCheckItemState != null &&
                                !PreCheckItemState(message.FileID))
                                continue;
                        }

                        _tcpClient.Client.Send(EncryptoPacket(packet));

                        if (packet.Header.PacketType == PacketType.Data &&
                            packet.Header.MsgType == MessageType.FileData)
                        { 
                            FileDataMessage message = (FileDataMessage)((DataPacket)packet).Body;
                            // Progress is reported per chunk after it is written, using that
                            // chunk's BuffLength.
                            HandleItemTransferChanged?.Invoke(message.FileID, message.BuffLength);
                        }
                    }
                    catch (Exception err)
                    {
                        Logger.Error(err, "SendMessageProc: Caught expected exception");
                        OnFault();
                        return;
                    }
                }
                this._sendSignal.WaitOne();
            }
        }

        /// <summary>
        /// Reads one PacketMaxLength frame at a time; any exception or a null read faults the
        /// channel and ends the worker.
        /// </summary>
        void ReceiveMessageProc(object sender, DoWorkEventArgs args)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null)
                return;

            while (!worker.CancellationPending)
            {
                Thread.Sleep(1);

                if (_tcpClient == null || _tcpClient.Client == null)
                {
                    Logger.Warn("ReceiveMessageProc: socket is null.");
                    OnFault();
                    return;
                }

                try
                {
                    var bytes = Receive(PacketBase.PacketMaxLength);
                    // The first non-null frame decides the session key, and a null key faults the
                    // channel before the frame is processed. Otherwise that same frame is then
                    // decrypted with the new key.
                    if (FirstPacketArrived != null &&
                        bytes != null && firstPacket)
                    {
                        firstPacket = false;
                        var aesSic = FirstPacketArrived?.Invoke(bytes);
                        if (aesSic == null)
                        {
                            OnFault();
                            return;
                        }
                        else
                        {
                            AesSic = aesSic;
                            AesSic.Reset();
                        }
                    }

                    // Any frame, heartbeats included, restarts the timeout; Stop then Start begins
                    // a fresh interval.
                    if (_timeOutTimer != null
                        && _timeOutTimer.Enabled)
                    {
                        _timeOutTimer.Stop();
                        _timeOutTimer.Start();
                    }

                    // Checked after the timer restart; a null read means the peer closed or the
                    // socket failed.
                    if (bytes == null)
                    {
                        OnFault();
                        return;
                    }

                    // Routing follows the key state at this moment, so password-check packets are
                    // handled on this thread before any key exists.
                    if (AesSic == null)
                        HandlePasswordCheckData(bytes);
                    else
                        HandleReceivedData(bytes);
                }
                catch (Exception err)
                {
                    Logger.Error(err, "ReceiveMessageProc: Caught expected exception");
                    OnFault();
                    return;
                }
            }
        }

        /// <summary>
        /// Drains the receive queue and waits for _receiveSignal. A handler exception is logged and
        /// the next packet processed, so handler errors never fault the channel.
        /// </summary>
        private void HandleReceiveMsgProc(object sender, DoWorkEventArgs args)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null)
                return;

            while (!worker.CancellationPending)
            {
                PacketBase packet = null;
                while (_ReceivedQueue.IsMessageQueueAvailable && this._ReceivedQueue.TryDequeue(out packet))
                {
                    try
                    {
                        if (packet.Header.PacketType == PacketType.General)
                        {
                            var content = (GeneralPacket)packet;
                            if (content.Header.MsgType == MessageType.Notification)
                            {
                                // Notification bodies go to the handler as raw bytes; all other
                                // General bodies are decoded as UTF-8 JSON.
                                HandleNotificationMessage(content.Body);
                            }
                            else
                            {
                                string json = System.Text.Encoding.UTF8.GetString(content.Body);
                                // A General packet with no registered handler is dropped.
                                if (messageHandlers.ContainsKey(content.Header.MsgType))
                                {
                                    messageHandlers[content.Header.MsgType]?.Invoke(json);
                                }
                            }
                        }
                        else if (packet.Header.PacketType == PacketType.Data)
                        {
                            var content = (DataPacket)packet;
                            switch (content.Body.MsgType)
                            {
                                case MessageType.FileData:
                                    HandleDataMessage?.Invoke((DataMessage)content.Body);
                                    break;
                                case MessageType.Thumbnail:
                                    HandleThumbnailMessage((DataMessage)content.Body);
                                    break;
                                case MessageType.SMSImage:
                                    HandleSMSImageMessage((DataMessage)content.Body);
                                    break;
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        Logger.Error(err, "HandleReceiveMsgProc: Caught expected exception");
                    }
                }
                this._receiveSignal.WaitOne();
            }
        }

        /// <summary>
        /// Keeps reading until exactly length bytes have arrived: for a length of 100, a first read
        /// of 60 bytes makes the next call ask for 40 at offset 60. A non-success status also
        /// returns null.
        /// </summary>
        private byte[] Receive(int length)
        {
            if (length < 1)
                return null;

            byte[] buff = new byte[length];
            int receivedLen = 0;
            while (receivedLen < length)
            {
                if (_tcpClient.Client == null)
                {
                    Logger.Warn("Receive({0}): socket is null.", receivedLen);
                    return null;
                }

                try
                {
                    SocketError status = SocketError.Success;
                    int count = _tcpClient.Client.Receive(buff, receivedLen, length - receivedLen, SocketFlags.None, out status);
                    receivedLen += count;
                    // Nothing received means the peer closed the connection.
                    if (SocketError.Success != status || count == 0)
                    {
                        Logger.Trace("Receive({0}): error: {1}", receivedLen, status);
                        return null;
                    }
                }
                catch (SocketException err)
                {
                    // A SocketException while still connected is only logged, and the loop retries
                    // after the short sleep.
                    if (!_tcpClient.Client.Connected)
                    {
                        Logger.Error(err, "Recieve({0}): socket was disconnected.", receivedLen);
                        return null;
                    }
                    else
                    {
                        Logger.Trace("Receive({0}): socket.Available: {1}", receivedLen, _tcpClient.Client.Available);
                    }
                }
                Thread.Sleep(1);
            }
            return buff;
        }

        /// <summary>
        /// A frame that fails to decrypt is dropped without faulting; heartbeats are dropped here
        /// after having reset the timeout.
        /// </summary>
        private void HandleReceivedData(byte[] bytes)
        {
            var tmpBytes = DecryptoPacket(bytes);
            if (tmpBytes == null)
                return;
            PacketHeader header = PacketHeader.Parse(tmpBytes);
            if (header.PacketType == PacketType.HeartBeat)
                return;
            if (header.PacketType == PacketType.Data)
            {
                // A Data body is the whole rest of the frame up to PacketMaxLength, whatever
                // BodyLength says; General bodies are cut to BodyLength.
                var bodyData = new byte[PacketBase.PacketMaxLength - PacketHeader.Length];
                Array.Copy(tmpBytes, PacketHeader.Length,
                    bodyData, 0, PacketBase.PacketMaxLength - PacketHeader.Length);

                var dataPacket = DataPacket.FromBytes(header, bodyData);
                while (!this._ReceivedQueue.Enqueue(dataPacket))
                {
                    Thread.Sleep(1);
                }
                this._receiveSignal.Set();
            }
            else
            {
                // A BodyLength outside the frame drops the packet.
                if (header.BodyLength < 0 ||
                    header.BodyLength > tmpBytes.Length - PacketHeader.Length)
                    return;
                byte[] body = new byte[header.BodyLength];
                Array.Copy(tmpBytes, PacketHeader.Length, body, 0, body.Length);
                var receivedGeneralPacket = GeneralPacket.FromBytes(header, body);
                while (!this._ReceivedQueue.Enqueue(receivedGeneralPacket))
                {
                    Thread.Sleep(1);
                }
                this._receiveSignal.Set();
            }
        }

        /// <summary>
        /// On the plaintext path, only General packets whose BodyLength fits the frame are handled,
        /// and their handler runs on the read worker rather than through the receive queue.
        /// </summary>
        private void HandlePasswordCheckData(byte[] bytes)
        {
            PacketHeader header = PacketHeader.Parse(bytes);
            if(header != null && 
                    header.PacketType == PacketType.General &&
                    header.BodyLength >= 0 &&
                    header.BodyLength <= bytes.Length - PacketHeader.Length)
            {
                byte[] body = new byte[header.BodyLength];
                Array.Copy(bytes, PacketHeader.Length, body, 0, body.Length);
                var receivedGeneralPacket = GeneralPacket.FromBytes(header, body);
                string json = System.Text.Encoding.UTF8.GetString(receivedGeneralPacket.Body);
                if (messageHandlers.ContainsKey(receivedGeneralPacket.Header.MsgType))
                {
                    messageHandlers[receivedGeneralPacket.Header.MsgType]?.Invoke(json);
                }
            }
        }

        private void OnFault()
        {
            // A channel closed on purpose or faulted already is not faulted again.
            if (_state != State.Idle && _state != State.Running)
                return;
            // Close runs first, then the state is overwritten as Faulted, so SocketFaulted
            // subscribers see a closed, faulted channel.
            Close();
            _state = State.Faulted;
            SocketFaulted?.Invoke();
        }

        /// <summary>
        /// Plaintext until AesSic is set; on failure it returns null, which the send worker turns
        /// into a fault.
        /// </summary>
        private byte[] EncryptoPacket(PacketBase packet)
        {
            try
            {
                if (AesSic == null)
                    return packet.ToBytes();
                return AesSic.Encrypt(packet.ToBytes());
            }
            catch (Exception err)
            {
                Logger.Error(err, "EncryptoPacket: Caught expected exception");
                return null;
            }
        }

        /// <summary>
        /// Returns null on any decryption error, which HandleReceivedData treats as a frame to
        /// drop.
        /// </summary>
        private byte[] DecryptoPacket(byte[] body)
        {
            try
            {
                if (AesSic == null)
                    return body;
                return AesSic.Decrypt(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region State
        /// <summary>
        /// Only Running allows sending. Closing marks a shutdown in progress, and Faulted is set
        /// only by OnFault.
        /// </summary>
        enum State
        {
            Idle = 0,
            Running = 1,
            Closing = 2,
            Closed = 3,
            Faulted = 4
        }
        #endregion
    }
}
