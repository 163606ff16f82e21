using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Midanix.Plus.Foundation.Util;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Security;
using GalaSoft.MvvmLight.Messaging;
using NLog;

namespace Midanix.Plus.Models.Channel
{
    /// <summary>
    /// Owns two TCP listeners, one per device kind, and turns every accepted or outgoing socket
    /// into a SocketChannel; each inbound connection gets a CoreContext whose handlers are wired up
    /// by RegisterMessageProcessor before the channel starts.
    /// </summary>
    class ChannelManager
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Desktop peers are reached on 51689 and mobile peers on 51690; CreateChannel picks the
        /// remote port from the device type, and each listener accepts only its own kind.
        /// </summary>
        const int DesktopChannelPort = 51689;
        const int MobileChannelPort = 51690;

        /// <summary>
        /// Both listeners bind IPAddress.Any, so they accept on every local interface; if
        /// construction throws, the error is logged and both fields stay null.
        /// </summary>
        readonly TcpListener desktopListener;
        readonly TcpListener mobileListener;
        IMessenger localMessenger;
        SecureManager secureManager;

        /// <summary>
        /// Shared by CancelConnect and CreateSocket; CreateSocket resets it at the start of each
        /// connect, so a cancel only affects attempts already under way.
        /// </summary>
        private bool isCancelConnect;

        public ChannelManager(IMessenger messenger, SecureManager secureManager)
        {
            localMessenger = messenger;
            this.secureManager = secureManager;
            try
            {
                desktopListener = new TcpListener(IPAddress.Any, DesktopChannelPort);
                mobileListener = new TcpListener(IPAddress.Any, MobileChannelPort);
            }
            catch (Exception ex)
            {
                Logger.Error("create TcpListener error: " + ex.ToString());
            }

        }

        /// <summary>
        /// Set to Running by StartListen and to Closed by StopListen; the accept callbacks read it
        /// to decide whether to finish an accept and whether to start the next one.
        /// </summary>
        public ChannelManagerState State { get; private set; }

        public SocketChannel CreateChannel(Device device, bool isConnectionInitiator)
        {
            Conditions.CheckNotNull(device);
            // CreateSocket returns null when all attempts fail or the connect is cancelled, and
            // that value is passed on as it is.
            return new SocketChannel(CreateSocket(device.IPAddress,
                device.Type == DeviceType.Desktop ? DesktopChannelPort : MobileChannelPort), isConnectionInitiator);
        }

        /// <summary>
        /// cancel connect handler 
        /// </summary>
        public void CancelConnect()
        {
            isCancelConnect = true;
        }

        public void StartListen()
        {
            try
            {
                desktopListener.Start();
                mobileListener.Start();
                // State is set to Running before the first BeginAcceptTcpClient, so a callback
                // that fires at once already sees Running and re-arms itself.
                State = ChannelManagerState.Running;
                desktopListener.BeginAcceptTcpClient(HandleDesktopChannelRequest, desktopListener);
                mobileListener.BeginAcceptTcpClient(HandleMobileChannelRequest, mobileListener);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Start: Caught unexpected exception.");
                // If the mobile listener fails to start after the desktop one started, OnFaulted
                // stops both, and State is not set to Running.
                OnFaulted();
            }
        }

        public void StopListen()
        {
            // Pending accepts then end without starting the next one.
            State = ChannelManagerState.Closed;
            // State is set to Closed before the listeners are stopped, so the callbacks that the
            // stop completes return at their first check instead of calling EndAcceptTcpClient on
            // a stopped listener.
            OnFaulted();
        }

        /// <summary>
        /// Stops both listeners and ignores any exception from Stop, so it can run from StopListen
        /// and from the StartListen error path.
        /// </summary>
        void OnFaulted()
        {
            try
            {
                desktopListener.Stop();
                mobileListener.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes up to 3 connection attempts and waits 5 seconds for each. The result is null if
        /// every attempt times out or fails.
        /// </summary>
        TcpClient CreateSocket(string ipAddr, int port)
        {
            int counter = 0;
            TcpClient sockConnect = null;
            bool isBreak = false;
            // A call to CancelConnect stops any further attempts of this connection; a new one
            // tries again.
            isCancelConnect = false;
            // The loop ends after three counted failures, on a successful connect, on
            // SocketError.IsConnected, or once CancelConnect has set the flag; cancel is only seen
            // between attempts, not during the 5-second wait.
            while (counter < 3 && !isCancelConnect)
            {
                IAsyncResult result = null;
                try
                {
                    // A socket kept from an earlier pass is closed before a fresh TcpClient is
                    // made, because a TcpClient whose connect failed is not reused.
                    if (null != sockConnect)
                    {
                        sockConnect.Close();
                    }
                    sockConnect = new TcpClient();

                    result = sockConnect.BeginConnect(ipAddr, port, null, null);

                    // Example: the first attempt times out after 5 s (counter 1), the second is
                    // refused and EndConnect throws, so the default case runs (counter 2), and the
                    // third times out (counter 3); the loop then exits and null is returned.
                    if (result.AsyncWaitHandle.WaitOne(5000))
                    {
                        // The handle is signalled by a refused connection too; EndConnect throws then.
                        sockConnect.EndConnect(result);
                        Logger.Info("ConnectSocket: Connected!");
                        break;
                    }
                    else
                    {
                        Logger.Warn("ConnectSocket: Timed out...");
                        sockConnect.Close();
                        sockConnect = null;
                        counter++;
                        continue;
                    }

                }
                catch (SocketException ex)
                {
                    Logger.Warn("Connect: Caught SocketException: SocketErrorCode: {0}",
                                    ex.SocketErrorCode);

                    switch (ex.SocketErrorCode)
                    {
                        // mobile phone wifi was change when connect
                        case SocketError.NetworkUnreachable:
                            // A lost network waits 5 seconds before counting the attempt, giving
                            // the link time to come back.
                            Thread.Sleep(5000);
                                counter++;
                            break;
                        // The socket is already connected, so the loop stops and that socket is
                        // returned without being closed.
                        case SocketError.IsConnected:
                             isBreak = true;
                            break;
                        default:
                            counter++;
                            break;
                    }
                    if (isBreak)
                    {
                        break;
                    }
                    // Every other counted failure closes and drops the socket, so the method
                    // returns null if the loop then ends.
                    if (sockConnect != null)
                    {
                        sockConnect.Close();
                        sockConnect = null;
                    }
                    Thread.Sleep(1);
                    continue;
                }
                finally
                {
                    // The wait handle of each attempt is closed on every path, including success,
                    // timeout and a caught exception.
                    if (result != null)
                    {
                        result.AsyncWaitHandle.Close();
                    }
                }
            }
            return sockConnect;
        }

        void HandleDesktopChannelRequest(IAsyncResult ar)
        {
            // A callback completed by StopListen returns here, without ending the accept.
            if (State != ChannelManagerState.Running)
                return;
            var client = desktopListener.EndAcceptTcpClient(ar);
            // The next accept is started before this client is set up, so a new connection can
            // come in while this one is handled; the second state check stops re-arming if
            // StopListen ran in between.
            if (State == ChannelManagerState.Running)
            {
                desktopListener.BeginAcceptTcpClient(HandleDesktopChannelRequest, desktopListener);
            }

            var channel = new SocketChannel(client, false);
            var context = new CoreContext()
            {
                SocketChannel = channel,
                IsConnectionInitiator = false
            };
            // Desktop contexts need a PasswordCheck because RegisterMessageProcessor registers its
            // handlers for desktop targets; the mobile path does not set one.
            context.PasswordCheck = new PasswordCheck(context);
            context.RegisterMessenger(localMessenger);
            // TargetDevice must be set before RegisterMessageProcessor, which reads its Type to
            // decide whether to add the password handlers.
            context.TargetDevice = new Device() { Type = DeviceType.Desktop };
            RegisterMessageProcessor(context);
            context.SocketChannel.Start();
        }

        void HandleMobileChannelRequest(IAsyncResult ar)
        {
            if (State != ChannelManagerState.Running)
                return;
            var client = mobileListener.EndAcceptTcpClient(ar);
            if (State == ChannelManagerState.Running)
            {
                mobileListener.BeginAcceptTcpClient(HandleMobileChannelRequest, mobileListener);
            }

            var channel = new SocketChannel(client, false);
            // The first packet from a mobile peer picks the cipher: the bytes are decrypted with
            // the temporary key first, and a key counts as right when PacketHeader.Parse accepts
            // the decrypted bytes without throwing.
            channel.FirstPacketArrived += bytes => 
            {
                var aes = new AesSic(secureManager.GetTempKey());
                var plainText = aes.Decrypt(bytes);
                try
                {
                    PacketHeader.Parse(plainText);
                    return aes;
                }
                catch
                {
                    //security fix, for key sync failed issue
                    foreach (byte[] key in secureManager.GetAllKeys())
                    {
                        // Each stored key is tried in order, and the first one whose output parses
                        // is returned; parse errors for the other keys are ignored.
                        aes = new AesSic(key);
                        plainText = aes.Decrypt(bytes);
                        try
                        {
                            PacketHeader.Parse(plainText);
                            return aes;
                        }
                        catch
                        {
                        }
                    }
                }

                // Null is returned when neither the temporary key nor any stored key yields a
                // header that parses.
                return null;
            };
            var context = new CoreContext()
            {
                SocketChannel = channel,
                IsConnectionInitiator = false
            };
            context.RegisterMessenger(localMessenger);
            context.TargetDevice = new Device() { Type = DeviceType.Mobile };
            RegisterMessageProcessor(context);
            context.SocketChannel.Start();
        }

        public static void UnRegisterMessageProcessor(CoreContext context)
        {
            context.SocketChannel.UnregisterAllHandlers();
        }

        /// <summary>
        /// Maps each message type to a handler on the context, including FileData, which goes to
        /// the context's receiveManager; password-check types are added only for desktop targets.
        /// </summary>
        public static void RegisterMessageProcessor(CoreContext context)
        {
            context.SocketChannel.RegisterHandler(MessageType.Connect, context.ConnectMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Accept, context.AcceptMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Reject, context.RejectMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Cancel, context.CancelMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Disconnect, context.DisconnectMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.FileList, context.FileListMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.FileData, context.receiveManager
                .FileDataHandler);
            context.SocketChannel.RegisterHandler(MessageType.Resume, context.ResumeMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.ResumeList, context.ResumeListMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.FolderData, context.FolderDataMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.CancelTransfer, context.CancelTransferMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.TransferError, context.TransferErrorMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.TransferComplete, context.TransferCompleteMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.BrowseCountResult, context.BrowseCountResultHandler);
            context.SocketChannel.RegisterHandler(MessageType.BrowseItemsResult, context.BrowseItemsResultHandler);
            context.SocketChannel.RegisterHandler(MessageType.Thumbnail, context.ThumbnailMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.SMSImage,
                context.SMSImageMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Unpair,
                context.UnpairMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.PhoneInfo, context.PhoneInfoMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Notification, context.NotificationMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.SMSResponse, context.SMSResponseMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.SMSRequest, context.SMSRequestMessageHandler);
            context.SocketChannel.RegisterHandler(MessageType.Error, context.ErrorMessageHandler);
            if (context.TargetDevice.Type == DeviceType.Desktop)
            {
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckRequire, context.PasswordCheck.PasswordCheckRequireHandle);
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckCancel, context.PasswordCheck.PasswordCheckCancelHandle);
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckContent, context.PasswordCheck.PasswordCheckContentHandle);
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckOK, context.PasswordCheck.PasswordCheckOKHandle);
                context.SocketChannel.RegisterHandler(MessageType.PasswordCheckError, context.PasswordCheck.PasswordCheckErrorHandle);
            }
        }
    }

    /// <summary>
    /// Holds outgoing packets in two bounded queues, commands and data, with commands always
    /// dequeued first; a single lock guards both queues.
    /// </summary>
    class MessageQueue
    {
        /// <summary>
        /// Caps: 32 command packets and 5000 data packets; at a cap, Enqueue refuses the packet
        /// instead of growing.
        /// </summary>
        const int MaxCmdQueueCount = 32;
        const int MaxDataQueueCount = 5000;

        readonly Queue<PacketBase> _CommandQueue;
        readonly Queue<PacketBase> _DataQueue;

        public MessageQueue()
        {
            _CommandQueue = new Queue<PacketBase>();
            _DataQueue = new Queue<PacketBase>();
        }

        /// <summary>
        /// One lock for both queues, so a count check and the matching Enqueue or Dequeue cannot be
        /// split by another thread.
        /// </summary>
        readonly object syncRoot=new object();

        /// <summary>
        /// True when either queue holds a packet; the answer can change as soon as the lock is
        /// released.
        /// </summary>
        public bool IsMessageQueueAvailable
        {
            get
            {
                lock (syncRoot)
                {
                    return _CommandQueue.Count + _DataQueue.Count > 0;
                }
            }
        }

        public bool Enqueue(PacketBase packet)
        {
            lock (syncRoot)
            {
                // A HeartBeat packet is queued as a command, just as General is.
                if (packet.Header.PacketType == PacketType.General || packet.Header.PacketType == PacketType.HeartBeat)
                {
                    // A full command queue returns false and the packet is not stored; the caller
                    // decides what to do with it.
                    if (_CommandQueue.Count >= MaxCmdQueueCount)
                    {
                        return false;
                    }
                    _CommandQueue.Enqueue(packet);
                    return true;
                }

                if (packet.Header.PacketType == PacketType.Data)
                {
                    if (_DataQueue.Count >= MaxDataQueueCount)
                    {
                        return false;
                    }
                    _DataQueue.Enqueue(packet);
                    return true;
                }

                // Any packet type other than General, Data or HeartBeat is rejected.
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Tries to get a packet from the queue.  
        /// </summary>
        /// <param name="packet">If return true, this will be the packet just popped out from the queue; 
        /// otherwise, undefined.</param>
        /// <returns>True if a packet has been found; False if the queue is found to be empty.</returns>
        public bool TryDequeue(out PacketBase packet)
        {
            // Example: enqueue Data D1, then General C1, then Data D2; calls return C1, D1, D2,
            // because data waits as long as any command or heartbeat is queued.
            lock (syncRoot)
            {
                if (_CommandQueue.Count > 0)
                {
                    packet = _CommandQueue.Dequeue();
                    return true;
                }
                if (_DataQueue.Count > 0)
                {
                    packet = _DataQueue.Dequeue();
                    return true;
                }

                packet = null;
                return false;
            }
        }

        /// <summary>
        /// Empties both queues under the lock, dropping every packet not yet dequeued.
        /// </summary>
        public void Clear()
        {
            lock (syncRoot)
            {
                _DataQueue.Clear();
                _CommandQueue.Clear();
            }
        }
    }
}
