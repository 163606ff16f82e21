/*
 * Manages pairing sessions between this device and remote devices. Each session is a CoreContext,
 * and its State decides what every public method does. The constructor builds a ChannelManager on
 * a private messenger, starts listening and subscribes to peer requests, which are passed on
 * through the PeerRequested event. An outgoing session runs Initialize, then Connect, which opens
 * a channel and starts the password check. The user's answer arrives through Accept or Reject, and
 * Disconnect, CancelConnect and Unpair end the session. Close undoes the constructor's setup.
 */
using System;
using System.Collections.Generic;
using Midanix.Plus.Models.Channel;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Security;
using GalaSoft.MvvmLight.Messaging;
using CommonServiceLocator;
using NLog;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Models.Metrics;
using Midanix.Plus.Models.Interface;
using Midanix.Plus.Models.Notification;

namespace Midanix.Plus.Models.Core
{
    public class MidanixManager : ISharable
    {
        static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared only with the ChannelManager built in the constructor, so PeerRequestedToken
        /// messages from the channel layer reach OnPeerRequested.
        /// </summary>
        private IMessenger _LocalMessenage = new Messenger();

        private Configuration config;
        private ChannelManager channelManager;
        private SecureManager secureManager;
        private LocalDevice localDevice;
        private ITrustDeviceCollection trustDeviceCollection;
        private MetricManager metricManager;
        /// <summary>
        /// Resolved from ServiceLocator.Current during field initialization, before the constructor
        /// body runs, so the locator must already be configured when a MidanixManager is created.
        /// </summary>
        private NotificationManager notificationManager = ServiceLocator.Current.GetInstance<NotificationManager>();

        public event Action<CoreContext> PeerRequested;

        public MidanixManager(SecureManager secureManager, LocalDevice localDevice, Configuration config, ITrustDeviceCollection trustDeviceCollection, MetricManager metricManager)
        {
            this.config = config;
            this.secureManager = secureManager;
            this.localDevice = localDevice;
            this.trustDeviceCollection = trustDeviceCollection;
            this.metricManager = metricManager;
            // The channel manager gets the same messenger that RegisterMessages subscribes on
            // below.
            this.channelManager = new ChannelManager(this._LocalMessenage,this.secureManager);
            channelManager.StartListen();
            RegisterMessages();

            // CancelConnect calls the handler through this delegate so that it can use BeginInvoke
            // and return without waiting.
            CancelConnectAction = new Action<CoreContext>(HandlerCancelConnect);
        }

        /// <summary>
        /// Only builds a context marked as initiator and opens nothing on the network, so Connect
        /// must follow.
        /// </summary>
        public CoreContext Initialize(Device device)
        {
            if (device == null)
            {
                throw new ArgumentNullException();
            }

            var context = new CoreContext();
            context.TargetDevice = device;
            context.IsConnectionInitiator = true;
            return context;
        }

       
        /// <summary>
        /// The state is set to SecureConnecting and PasswordCheck is created before the check
        /// starts, so a cancel or reject in the meantime finds both. An exception in any step
        /// returns false but leaves whatever was already assigned, such as SocketChannel, on the
        /// context.
        /// </summary>
        public bool Connect(CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException();
            }            
            try
            {
                context.SocketChannel = channelManager.CreateChannel(context.TargetDevice, true);
                context.State = ContextState.SecureConnecting;
                context.IsConnectionInitiator = true;
                context.PasswordCheck = new PasswordCheck(context);
                ChannelManager.RegisterMessageProcessor(context);
                context.SocketChannel.Start();
                context.PasswordCheck.StartCheckPassword(localDevice.UserName, context.Password);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A DisconnectMessage is sent only in the Connected state. In any other state nothing is
        /// sent and the state is left unchanged.
        /// </summary>
        public void Disconnect(CoreContext context)
        {
            if (context.State != ContextState.Connected)
            {
                return;
            }

            var disconnectMessage = new DisconnectMessage { ID = localDevice.ID };
            context.SocketChannel.SendCommand(disconnectMessage);
            context.State = ContextState.Disconnected;
        }

        private Action<CoreContext> CancelConnectAction;
        public void CancelConnect(CoreContext context)
        {
            CancelConnectAction.BeginInvoke(context, null, null);
        }
        /// <summary>
        /// The checks are separate ifs, but each branch sets Canceled, so at most one acts. For
        /// example, a context in SecureConnecting whose channel has a RemoteEndPoint skips the
        /// first branch and cancels the password check. A Connected context matches none and is
        /// left as it is.
        /// </summary>
        private void HandlerCancelConnect(CoreContext context)
        {
            //channel socket not connected
            if (context.SocketChannel?.RemoteEndPoint == null)
            {
                channelManager.CancelConnect();
                context.State = ContextState.Canceled;
            }
            //checking password or password verify failed
            if (context.State == ContextState.SecureConnecting ||
                context.State == ContextState.SecuredVerifyFailed)
            {
                context.PasswordCheck.CancelCheck();
                context.State = ContextState.Canceled;
            }
            //password ready, waiting for user agree or reject
            if (context.State == ContextState.SecuredConnected)
            {
                var cancelMessage = new CancelMessage { ID = localDevice.ID };
                context.SocketChannel?.SendCommand(cancelMessage);
                context.State = ContextState.Canceled;
            }
        }

        /// <summary>
        /// The reconnect test runs before State becomes Connected. A new connection is reported to
        /// the metrics manager, while a reconnect judged by ContextCollection from the context ID
        /// and the peer's run token gets a ResumeMessage instead. Only Mobile peers are stored as
        /// trusted and sent a PhoneInfoMessage.
        /// </summary>
        public void Accept(CoreContext context)
        {
            if (context.State == ContextState.Connected)
            {
                return;
            }

            var acceptMessage = new AcceptMessage { ID = localDevice.ID,RunToken = localDevice.RunToken };
            context.SocketChannel.SendCommand(acceptMessage);

            var isReconnected = ContextCollection.Default.IsReconnectedDevice(context.ContextID, context.TargetDevice.RunToken);

            context.State = ContextState.Connected;
            if (context.TargetDevice.Type == DeviceType.Mobile)
            {
                //保存android设备信息和通讯key
                trustDeviceCollection.Add(new TrustDevice
                {
                    ID = context.TargetDevice.ID,
                    Name = context.TargetDevice.UserName
                });
                // The session's AES key from the channel is kept under the device ID, so the
                // trusted phone's key is kept beyond this session.
                secureManager.MakeKeyPermanent(context.TargetDevice.ID, context.SocketChannel.AesSic.Key);

                //send phone system information
                var phoneInfoMessage = new PhoneInfoMessage() { ID = localDevice.ID };
                context.SocketChannel.SendCommand(phoneInfoMessage);
            }

            if (!isReconnected)
            {
                metricManager.ReportConnection(context.TargetDevice.ID, context.TargetDevice.Type, context.NetworkType);
            }
            else
            {
                var resumeMessage = new ResumeMessage() { ID = localDevice.ID };//send "resume" to remote
                context.SocketChannel.SendCommand(resumeMessage);
            }

        }

        


        /// <summary>
        /// In SecuredConnected only a RejectMessage is sent and State is left unchanged. Canceled,
        /// Disconnected and other states fall through with no effect.
        /// </summary>
        public void Reject(CoreContext context)
        {
            // An established pairing cannot be rejected from here.
            if (context.State == ContextState.Connected)
            {
                return;
            }
            if (context.State == ContextState.SecureConnecting ||
                context.State == ContextState.Idle ||
                context.State == ContextState.SecuredVerifyFailed)
            {
                // PasswordCheck is null if Connect never ran, for example in the Idle state of a
                // phone's request; the phone is then told, as a PC is.
                context.PasswordCheck?.CancelCheck();
                if (context.PasswordCheck == null)
                {
                    context.SocketChannel?.SendCommand(new RejectMessage { ID = localDevice.ID });
                }
                context.State = ContextState.Canceled;
                return;
            }
            if (context.State == ContextState.SecuredConnected)
            {
                var rejectMessage = new RejectMessage { ID = localDevice.ID };
                context.SocketChannel.SendCommand(rejectMessage);
            }
        }

        /// <summary>
        /// With a null context, Remove is still called, with a null ID. A context that is not
        /// Connected is reset to Idle without sending a message. The trust entry is removed in
        /// every case.
        /// </summary>
        public void Unpair(CoreContext context)
        {
            if (context != null)
            {
                if (context.State == ContextState.Connected)
                {
                    var unpairMessage = new UnpairMessage { ID = localDevice.ID };
                    context.SocketChannel.SendCommand(unpairMessage);
                }

                context.State = ContextState.Idle;
            }
            trustDeviceCollection.Remove(context?.TargetDevice?.ID);
        }   

        public void StartAutoSync(CoreContext context,SyncType type)
        {
            // The Connected check comes before the network-type filter below. If either fails, the
            // call returns silently.
            if (context.State != ContextState.Connected)
            {
                return;
            }

            //auto sync only work under Ethernet or wireless
            if (context.NetworkType==NetworkType.Ethernet||context.NetworkType==NetworkType.Wireless)
            { context.StartSyncPhone(type); }
        }

        public void StopAutoSync(CoreContext context)
        {
            if (context.State != ContextState.Connected)
            {
                return;
            }

            context.CancelSyncPhone();
        }

        public void EnableAutoSync(CoreContext context)
        {
            if (context.State != ContextState.Connected)
            {
                return;
            }

            // This repeats the Connected check and then applies StartAutoSync's network filter, so
            // on other network types nothing starts.
            StartAutoSync(context,SyncType.Auto);
        }

        public void DisableAutoSync(CoreContext context)
        {
            if (context.State != ContextState.Connected)
            {
                return;
            }
        }


        public void Close()
        {
            // Unregistering must come before the messenger is cleared, because UnregisterMessages
            // uses it.
            UnregisterMessages();
            _LocalMessenage = null;
            channelManager.StopListen();

        }

        private void RegisterMessages()
        {
            _LocalMessenage.Register<CoreContext>(this, CoreMessageTokens.PeerRequestedToken, OnPeerRequested);
        }
        private void UnregisterMessages()
        {
            _LocalMessenage.Unregister<CoreContext>(this, CoreMessageTokens.PeerRequestedToken, OnPeerRequested);
        }

        /// <summary>
        /// With no subscribers to PeerRequested, the request is dropped.
        /// </summary>
        private void OnPeerRequested(CoreContext context)
        {
            PeerRequested?.Invoke(context);
        }
    }
}
