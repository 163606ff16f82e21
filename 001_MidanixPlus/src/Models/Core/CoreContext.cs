/*
 * Holds the state of one connection between the local device and a remote mobile or desktop
 * device, and turns that state into protocol messages and UI-facing events. Outgoing requests for
 * sending, pulling, browsing, auto sync, SMS and cancelling are built here and written to
 * SocketChannel. The *Handler methods take the peer's JSON or binary messages, check that their ID
 * matches ContextID, and update SendFileList, ReceiveFileList, the current AutoSyncItems or the
 * SMS caches before raising events or PropertyChanged. SendFilesManager and ReceiveFilesManager
 * move the bytes and report back through the callbacks registered on the channel and through the
 * error event. Calls must come in order: SocketChannel is set first, because that fixes
 * NetworkType and creates the send manager. Password checking then moves State through
 * SecureConnecting, and the connect and accept messages end in Connected, which Send and
 * ResumeSend require.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Midanix.Plus.DB;
using Midanix.Plus.Models.Channel;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Interface;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Models.SMS;
using Midanix.Plus.Models.Metrics;
using Midanix.Plus.Models.Notification;
using Midanix.Plus.Properties;
using Midanix.Plus.Security;
using Midanix.Plus.Util;
using CommonServiceLocator;
using NLog;

namespace Midanix.Plus.Models.Core
{
	public class CoreContext : ObservableObject
	{
		/// <summary>
		/// Raised by ErrorMessageHandler with the peer's error type, cause and message text, in
		/// that order.
		/// </summary>
		public event Action<ErrorType, string, string> ErrorHappened;

		public event Action<CoreContext, List<ItemInfoBase>> FileListReceived;

		/// <summary>
		/// Carries the browse type, the path that was counted and the count the phone reported;
		/// raised by BrowseCountResultHandler.
		/// </summary>
		public event Action<BrowseType, string, int> PhoneItemsCountReceived;

		/// <summary>
		/// Carries browse type, path, the start index echoed by the phone and the page of wrapped
		/// items; for media types it fires before any requested thumbnails arrive.
		/// </summary>
		public event Action<BrowseType, string, int, List<PhoneItemInfo>> PhoneItemsReceived;

		public event Action<CoreContext, List<SMSMessage>> SMSDialogInfoReceived;

		public event Action<CoreContext> SMSDialogLoadedCompleted;

		public event Action<CoreContext, List<SMSMessage>> SMSMessagesReceived;

		public event Action<CoreContext, List<SMSContact>> SMSContactReceived;

		public event Action<CoreContext, SMSMessage> SMSNewMessageReceived;

		public event Action<CoreContext, SMSMessage> SMSMessageAlreadyRead;

		public event Action<CoreContext, SMSMessage> SMSUpdateDialogByMessage;

		/// <summary>
		/// Carries the ID of the message the phone deleted, not a dialog ID.
		/// </summary>
		public event Action<CoreContext, int> SMSDeleteMessageByPhone;

		static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
		
		/// <summary>
		/// Media browse items that still lack a thumbnail, keyed by MediaStoreId;
		/// ThumbnailMessageHandler writes the image for a key and then removes the key.
		/// </summary>
		IDictionary<string, PhoneItemInfo> phoneItemInfoDic = new Dictionary<string ,PhoneItemInfo>();

		List<SMSContact> sessionContactList = new List<SMSContact>();

		/// <summary>
		/// Set by RegisterMessenger; peer-request notifications are skipped while it is null.
		/// </summary>
		IMessenger _LocalMessenger;

		PasswordCheck _PasswordCheck;

		Device targetDevice;

		DateTime startDateTime;

		DateTime currentDateTime;

		/// <summary>
		/// Files listed so far in the current auto sync, counting those skipped because they
		/// already exist locally; compared with TotalFileCounts to detect the last list batch.
		/// </summary>
		long needAutoSyncFileCount;

		/// <summary>
		/// Recreated each time SocketChannel is assigned, so each new channel gets its own send
		/// manager.
		/// </summary>
		SendFilesManager sendManager;

		SocketChannel _SocketChannel;

		public NetworkType NetworkType { get; private set; }

		public DateTime StartDateTime {
			get {
				return startDateTime;
			}
			set {
				this.Set<DateTime>("StartDateTime", ref startDateTime, value);
			}

		}

		/// <summary>
		/// Lock for SendFileList, ReceiveFileList and the current auto sync item. These are reached
		/// both from thread-pool work queued by Send, ResumeSend and Pull and from incoming message
		/// handlers.
		/// </summary>
		object syncRoot = new object();

		/// <summary>
		/// Items this side sends; Send adds them once their file-list messages have gone out.
		/// </summary>
		public List<ItemInfoBase> SendFileList { get; } = new List<ItemInfoBase>();

		/// <summary>
		/// Items this side receives, filled by Pull and by file lists that are not for auto sync.
		/// </summary>
		public List<ItemInfoBase> ReceiveFileList { get; } = new List<ItemInfoBase>();

		public bool SMSBatchLoadDialogsCompleted {
			get;
			private set;
		}

		public bool SMSBeginLoadDialogs {
			get;
			private set;
		}

		/// <summary>
		/// Both conditions must hold: the peer is a mobile device and the local address was
		/// classified as Ethernet or Wireless. Hotspot and Unknown networks give false.
		/// </summary>
		public bool CanSync {
			get {
				return TargetDevice.Type == DeviceType.Mobile
				   && (NetworkType == NetworkType.Ethernet || NetworkType == NetworkType.Wireless);
			}
		}

		public bool CanSMS
		{
			get
			{
				return CanSync;
			}
		}

		public PasswordCheck PasswordCheck {
			get {
				return _PasswordCheck;
			}

			// A null assignment is ignored and the previous checker is kept; each non-null
			// assignment subscribes OnPasswordCheckStateChanged to the new checker.
			set {
				if(value != null) {
					_PasswordCheck = value;
					_PasswordCheck.PasswordCheckStateChanged += OnPasswordCheckStateChanged;
				}
			}
		}

		public Device TargetDevice {
			get {
				return this.targetDevice;
			}
			// Assigning the device also reloads AutoSyncProperty for its ID, so the auto sync
			// settings follow the current peer.
			internal set {
				this.targetDevice = value;
				this.AutoSyncProperty = this.AutoSyncMgr.Get(this.TargetDevice?.ID);
			}
		}

		public LocalDevice LocalDevice {
			get {
				return ServiceLocator.Current.GetInstance<LocalDevice>();
			}
		}

		public SocketChannel SocketChannel {
			get {
				return _SocketChannel;
			}
			// Assigning a channel stops sending on the previous one and wires the SocketFaulted,
			// progress and pre-check callbacks of the new one. It then creates a new
			// SendFilesManager and derives NetworkType from the new local endpoint; every sending
			// path assumes this has already run.
			set {
				if(_SocketChannel != null) {
					sendManager?.StopSendFiles();
				}
				_SocketChannel = value;
				_SocketChannel.SocketFaulted += OnSocketFaulted;
				_SocketChannel.RegisterItemTransferChanged(NotifyItemTransferChanged);
				_SocketChannel.RegisterPreCheckItemState(PreCheckItemState);
				sendManager = new SendFilesManager(this);
				sendManager.ItemTransferErrorHappenned += HandleItemTransferError;
				this.NetworkType = GetNetworkType();
				this.RaisePropertyChanged("NetworkType");
			}
		}

		/// <summary>
		/// Two fixed local addresses are reported as Hotspot before any lookup. Otherwise the local
		/// endpoint address is matched against LocalDevice.IpEndPointExs and that entry's type is
		/// returned. Single throws when there is no match or more than one, and both cases fall
		/// into the catch and give Unknown.
		/// </summary>
		private NetworkType GetNetworkType() {
			IEnumerable<EndPointEx> endPoints = this.LocalDevice.IpEndPointExs;
			string ipLocal = SocketChannel.LocalEndPoint.Address.ToString();
			if(ipLocal.Equals("192.168.173.1") || ipLocal.Equals("192.168.137.1")) {
				return NetworkType.Hotspot;
			}
			try {
				return endPoints.Single(ip => ip.IpEndPoint.Address.ToString().Equals(ipLocal)).Type;
			} catch {
				return NetworkType.Unknown;
			}
		}

		/// <summary>
		/// StartSyncPhone appends every auto sync run here; CancelSyncPhone removes the run it
		/// cancels.
		/// </summary>
		public List<AutoSyncItems> AutoSyncList { get; } = new List<AutoSyncItems>();

		private string password = string.Empty;

		/// <summary>
		/// Accumulates items across several FileListMessage or ResumeListMessage batches of one
		/// transfer until their count equals the message's TotalFileCounts, then is cleared.
		/// </summary>
		IList<ItemInfoBase> SessionFileList = new List<ItemInfoBase>();

		List<SMSContact> CurrentContactList = new List<SMSContact>();

		/// <summary>
		/// Contacts by ID, filled from ContactList responses; a later contact with the same ID
		/// replaces the earlier entry.
		/// </summary>
		Dictionary<int, SMSContact> CurrentContactDic = new Dictionary<int, SMSContact>();

		List<SMSMessage> sessionMsgList = new List<SMSMessage>();

		/// <summary>
		/// Messages sent with SendNewMessage, keyed by the tick-count token sent with the request;
		/// the SendMsgResult response finds the message again by that token.
		/// </summary>
		IDictionary<long, SMSMessage> sentNewMessageCacheDic = new Dictionary<long, SMSMessage>();

		/// <summary>
		/// Partly received contact photos, keyed by the image token that contacts match against
		/// PhotoId.
		/// </summary>
		Dictionary<int, SMSImageMessageTracker> smsImageMessageTrackers = new Dictionary<int, SMSImageMessageTracker>();

		IAutoSyncCollection AutoSyncMgr = ServiceLocator.Current.GetInstance<IAutoSyncCollection>();

		Configuration config = ServiceLocator.Current.GetInstance<Configuration>();

		MetricManager metricManager = ServiceLocator.Current.GetInstance<MetricManager>();

		NotificationManager notificationManager = ServiceLocator.Current.GetInstance<NotificationManager>();

		ITrustDeviceCollection trustDeviceCollection = ServiceLocator.Current.GetInstance<ITrustDeviceCollection>();

		/// <summary>
		/// Field initializers, including AutoSyncMgr, run before this body, so the subscription
		/// below is made on an already resolved collection. The handler adopts a changed property
		/// when none is held yet or when its ID matches the held one; changes for other devices are
		/// ignored.
		/// </summary>
		public CoreContext()
		{
			receiveManager = new ReceiveFilesManager(this);
			AutoSyncMgr.AutoSyncPropertyChanged += (property) =>
			 {
				 if(this.AutoSyncProperty == null || this.AutoSyncProperty?.ID == property?.ID) {
					 this.AutoSyncProperty = property;
					 this.RaisePropertyChanged("IsAutoSyncAvailable");
				 }
			 };
		}

		public string ContextID {
			get {
				return TargetDevice?.ID;
			}
		}

		public string Password {
			get {
				return password;
			}
			set {
				// Only a real change starts a check, because Set returns false for an equal value.
				// The check starts only on the side that did not open the connection and only for
				// a non-empty password, so clearing the password after a failed verification does
				// not start another round.
				if(this.Set<string>("Password", ref password, value)) {
					if(!this.IsConnectionInitiator &&
						!string.IsNullOrEmpty(this.Password)) {
						this.State = ContextState.SecureConnecting;
						this.PasswordCheck.StartCheckPassword(this.LocalDevice.UserName, password);
					}
				}
			}
		}

		private ContextState state;

		public ContextState State {
			get {
				return state;
			}
			// Every assignment of Connected adds this context to ContextCollection.Default, even
			// when State already is Connected. The four failure states drop the auto sync settings
			// and the SMS started flag before the new value is stored, and Set raises
			// PropertyChanged only when the value differs.
			set {
				if(value == ContextState.Connected) {
					ContextCollection.Default.Add(this);
				}
				if(value == ContextState.SecuredVerifyFailed ||
					value == ContextState.Rejected ||
					value == ContextState.Canceled ||
					value == ContextState.Failed) {
					this.AutoSyncProperty = null;
					isSmsStarted = false;
				}
				this.Set<ContextState>("State", ref state, value);
			}
		}

		/// <summary>
		/// True on the side that opened the connection. It decides who sends ConnectMessage after
		/// verification and who starts the password check when Password changes.
		/// </summary>
		public bool IsConnectionInitiator { get; set; } = false;

		/// <summary>
		/// Checks run in a fixed order over both lists: all Idle wins, then any FileIOError or
		/// SocketError, then all Completed or Cancel, else Transfering. Empty lists count as all
		/// Idle, so a context with no items is Idle. Example: one sent item Completed and one
		/// received item SocketError gives Error, not Complete.
		/// </summary>
		public ContextTransferState TransferState {
			get {
				bool receiveAllIdle = ReceiveFileList.All(item => item.State == ItemInfoState.Idle);
				bool sendAllIdle = SendFileList.All(item => item.State == ItemInfoState.Idle);
				if(receiveAllIdle && sendAllIdle) {
					return ContextTransferState.Idle;
				}

				bool receiveErrorExists = ReceiveFileList.Any(item => item.State == ItemInfoState.FileIOError || item.State == ItemInfoState.SocketError);
				bool sendErrorExists = SendFileList.Any(item => item.State == ItemInfoState.FileIOError || item.State == ItemInfoState.SocketError);
				if(receiveErrorExists || sendErrorExists) {
					return ContextTransferState.Error;
				}

				bool receiveCompleted = ReceiveFileList.All(item => item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel);
				bool sendCompleted = SendFileList.All(item => item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel);
				if(receiveCompleted && sendCompleted) {
					return ContextTransferState.Complete;
				}

				return ContextTransferState.Transfering;
			}
		}

		/// <summary>
		/// Looks at SendFileList only. Unlike TransferState it checks active items before errors,
		/// so one Transfering item plus one SocketError item reports Transfering. The final Idle
		/// covers mixes such as Completed plus Idle.
		/// </summary>
		public ContextTransferState SendTransferState {
			get {
				bool sendAllIdle = SendFileList.All(item => item.State == ItemInfoState.Idle);
				if(sendAllIdle) {
					return ContextTransferState.Idle;
				}

				bool sendInTransfer = SendFileList.Any(item => item.State == ItemInfoState.Transfering || item.State == ItemInfoState.Pending);
				if(sendInTransfer) {
					return ContextTransferState.Transfering;
				}

				bool sendErrorExists = SendFileList.Any(item => item.State == ItemInfoState.FileIOError || item.State == ItemInfoState.SocketError);
				if(sendErrorExists) {
					return ContextTransferState.Error;
				}

				bool sendCompleted = SendFileList.All(item => item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel);
				if(sendCompleted) {
					return ContextTransferState.Complete;
				}

				return ContextTransferState.Idle;
			}
		}

		/// <summary>
		/// Idle until a first auto sync is started. After that, any Pending or Transfering syncing
		/// child gives Transfering, and all children Completed or Cancel gives Complete. Anything
		/// else, such as a SocketError child, gives Error. After CancelSyncPhone clears the
		/// children, the empty set counts as all complete and Complete is reported.
		/// </summary>
		public ContextTransferState SyncTransferState {
			get {
				if(_CurrentAutoSyncItem == null) {
					return ContextTransferState.Idle;
				}

				bool receiveInTransfer = _CurrentAutoSyncItem.GetSyncingChildren().Any(item => item.State == ItemInfoState.Transfering || item.State == ItemInfoState.Pending);
				if(receiveInTransfer) {
					return ContextTransferState.Transfering;
				}

				bool receiveCompleted = _CurrentAutoSyncItem.GetSyncingChildren().All(item => item.State == ItemInfoState.Completed || item.State == ItemInfoState.Cancel);
				if(receiveCompleted) {
					return ContextTransferState.Complete;
				}

				return ContextTransferState.Error;
			}
		}

		int _SendProgress;

		public int SendProgress {
			get {
				return _SendProgress;
			}
			set {
				this.Set<int>("SendProgress", ref _SendProgress, value);
			}
		}

		/// <summary>
		/// False while a run is in progress, which keeps StartSyncPhone from starting a second run.
		/// </summary>
		public bool IsAutoSyncAvailable {
			get {
				return this.AutoSyncProperty != null && this.AutoSyncProperty.IsValid && !this._isAutoSyncOngoing;
			}
		}

		public void RegisterMessenger(IMessenger messenger) {
			this._LocalMessenger = messenger;
		}

		/// <summary>
		/// Does nothing unless State is Connected. The work runs on a thread-pool thread: the split
		/// helper turns the items into one or more file-list messages and all of them are written
		/// to the channel. Only then are the items added to SendFileList and the send manager
		/// started. If the helper returns null, nothing is sent or recorded.
		/// </summary>
		public void Send(IEnumerable<ItemInfoBase> items) {
			if(this.State != ContextState.Connected) {
				return;
			}
			ThreadPool.QueueUserWorkItem(state => {

				List<Message> FileListMessages = new FileListSplitHelper(this.LocalDevice.ID, items, false).GetAllFileListMessage();

				if(FileListMessages != null) {
					FileListMessages.ForEach(msg => {
						SocketChannel.SendCommand(msg);
					});
					AddSendItems(items);
					sendManager.Send();
					this.UpdateTransferState();
				}
			});
		}

		/// <summary>
		/// ResumeMessageHandler calls this when the peer asks to resume. Received items left in
		/// SocketError go back to Pending. Every Pending or Transfering received item is then
		/// rebuilt as a new FileItem, SyncItem or DirectoryItem, copying byte count, length,
		/// relative path and media store ID. The rebuilt list is announced to the peer as
		/// resume-list messages; the rebuilt objects are only serialized, and the entries in
		/// ReceiveFileList stay as they are.
		/// </summary>
		public void ResumeSend() {
			if(this.State != ContextState.Connected) {
				return;
			}
			ThreadPool.QueueUserWorkItem(state => {
				IList<ItemInfoBase> ResumeSendItem = null;

				lock(syncRoot) {
					var receiveFiles = this.ReceiveFileList;
					receiveFiles.ForEach(o => {
						if(o.State == ItemInfoState.SocketError) {
							o.State = ItemInfoState.Pending;
						}
					});
					this.UpdateTransferState();
					ResumeSendItem = receiveFiles.Where(o => o.State == ItemInfoState.Pending || o.State == ItemInfoState.Transfering || o.State == ItemInfoState.SocketError).Select(o => {
						ItemInfoBase newItem = null;
						if(o.Type == ItemInfoType.File) {
							newItem = new FileItem(new FileInfo(o.FullName), o.FileId);
						} else if(o.Type == ItemInfoType.AutoSync) {
							newItem = new SyncItem(o.RemoteFullName, o.Name, o.FileId);
							newItem.MediaStoreId = o.MediaStoreId;
							((SyncItem)newItem).AddChildren(((SyncItem)o).Children);
						} else {
							newItem = new DirectoryItem(new DirectoryInfo(o.FullName), true, o.FileId);
						}
						newItem.TransferBytes = o.TransferBytes;
						newItem.RelativePath = o.RelativePath;
						newItem.Length = o.Length;
						newItem.MediaStoreId = o.MediaStoreId;
						return newItem;
					}).ToList();
				}
				if(ResumeSendItem != null && ResumeSendItem.Count > 0) {
					List<Message> FileListMessages = new ResumeListSplitHelper(this.LocalDevice.ID, ResumeSendItem).GetAllFileListMessage();

					if(FileListMessages != null) {
						FileListMessages.ForEach(msg => {
							SocketChannel.SendCommand(msg);
						});
						this.UpdateTransferState();
					}
				}
			});
		}

		/// <summary>
		/// Queries the database on every read; UpdateAutoSyncState and FileListMessageHandler raise
		/// PropertyChanged for it after adding a record.
		/// </summary>
		public DB.AutoSyncRecord TargetDeviceLatestAutoSyncRecord {
			get {
				return AutoSyncDataBase.Default.GetLatestRecord(this.TargetDevice.ID);
			}
		}

		/// <summary>
		/// Marks the items as received, records their current FullName as RemoteFullName and adds
		/// them to ReceiveFileList. The peer is then asked for them in pull messages. Files are
		/// requested by name, joined to path when a path is given, and every other browse type by
		/// MediaStoreId.
		/// </summary>
		public void Pull(IEnumerable<ItemInfoBase> items, BrowseType type, string path) {
			ThreadPool.QueueUserWorkItem(state => {
				lock(syncRoot) {
					this.ReceiveFileList.AddRange(items.Select(o => {
						o.IsReceived = true;
						o.RemoteFullName = o.FullName;
						return o;
					}));
				}

				// Batches hold at most 20 identifiers. Example: 45 items go out as batches of 20,
				// 20 and 5 while read steps 0, 20, 40, 60. Because the loop is do-while, an empty
				// item sequence still sends one pull message with an empty identifier list.
				int take = 20;
				int total = items.Count();
				int read = 0;
				do {
					List<string> ids = items.Skip(read).Take(take).Select(o => {
						if (type == BrowseType.Files) {
							if (!string.IsNullOrEmpty(path)) {
								return Path.Combine(path, o.Name);
							} else {
								return o.Name;
							}
						}
						return o.MediaStoreId;
					}).ToList();
					PullMessage pullMsg = new PullMessage(LocalDevice.ID, type, ids, false);
					SocketChannel.SendCommand(pullMsg);
					read += take;
				} while(read < total);

			});
		}

		/// <summary>
		/// Acts only on items that are Pending or Transfering. A SyncItem group is cancelled
		/// locally through the receive manager, and the peer gets one cancel message per child that
		/// was still active; the group itself is not announced. Any other item is looked up by
		/// FileId in SendFileList and then ReceiveFileList. The listed entry can be a different
		/// object from the argument, and it is cancelled through the send or receive manager
		/// according to IsReceived before the cancel message goes out.
		/// </summary>
		public void Cancel(ItemInfoBase item) {
			if(item != null) {
				if(item.State == ItemInfoState.Pending || item.State == ItemInfoState.Transfering) {
					if(item is SyncItem) {
						SyncItem itemGroup = (SyncItem)item;
						item.State = ItemInfoState.Cancel;
						List<ItemInfoBase> items = new List<ItemInfoBase>();
						foreach(var child in itemGroup.Children) {
							if(child.State == ItemInfoState.Pending || child.State == ItemInfoState.Transfering) {
								items.Add(child);
							}
						}

						receiveManager.Cancel(item);
						foreach(var info in items) {
							CancelTransferMessage cancelMessage = new CancelTransferMessage(info.FileId, LocalDevice.ID);
							SocketChannel.SendCommand(cancelMessage);
						}
						this.UpdateTransferState();
						this.UpdateAutoSyncState();
					} else {
						item.State = ItemInfoState.Cancel;
						CancelTransferMessage cancelMessage = new CancelTransferMessage(item.FileId, LocalDevice.ID);
						var listedItem = this.GetSendItem(item.FileId);
						// When the ID is in neither list, the argument stays marked Cancel, but no
						// manager is told and no message is sent.
						if(listedItem != null) {
							listedItem.State = ItemInfoState.Cancel;
							if(!item.IsReceived) {
								sendManager.Cancel(listedItem);
							} else {
								receiveManager.Cancel(listedItem);
							}
							SocketChannel.SendCommand(cancelMessage);
							this.UpdateTransferState();
						}
					}
				}
			}
		}

		/// <summary>
		/// Each item goes through Cancel, so items that are not Pending or Transfering are skipped
		/// one by one.
		/// </summary>
		public void CancelRange(IEnumerable<ItemInfoBase> items) {
			foreach(var item in items) {
				this.Cancel(item);
			}
		}

		public void GetPhoneItemsCount(BrowseType type, string path) {
			BrowseCountMessage countMsg = new BrowseCountMessage(type, path);
			countMsg.ID = this.LocalDevice.ID;
			this.SocketChannel.SendCommand(countMsg);
		}

		/// <summary>
		/// Requests one page of size entries starting at index; the answer comes back through
		/// BrowseItemsResultHandler and PhoneItemsReceived.
		/// </summary>
		public void GetPhoneItems(BrowseType type,int index, int size,string path) {
			BrowseItemsMessage itemsMsg = new BrowseItemsMessage(type,index,size, path);
			itemsMsg.ID = this.LocalDevice.ID;
			this.SocketChannel.SendCommand(itemsMsg);
		}

		AutoSyncItems _CurrentAutoSyncItem = null;

		bool _isAutoSyncOngoing = false;

		/// <summary>
		/// Auto sync settings for the current TargetDevice. It is null when none exist or after a
		/// failure state, and then IsAutoSyncAvailable is false.
		/// </summary>
		AutoSyncProperty AutoSyncProperty;

		/// <summary>
		/// Does nothing unless IsAutoSyncAvailable holds. It creates picture, music and video
		/// folders named by the target ID and marks the run as ongoing. It then starts a new
		/// AutoSyncItems whose children share one session time and asks the peer to sync the
		/// configured kinds with the configured action. The file lists for the run are handled by
		/// the IsForAutoSync branch of FileListMessageHandler.
		/// </summary>
		public void StartSyncPhone(SyncType type) {
			if(IsAutoSyncAvailable) {
				metricManager.ReportSync(type.ToString());
				
				// Pictures
				string picPath = System.IO.Path.Combine(Settings.Default.DefaultPicturesDir, TargetDevice.ID);
				CreateLocalizedDirectory(picPath);
				// Music
				string musicPath = System.IO.Path.Combine(Settings.Default.DefaultMusicsDir, TargetDevice.ID);
				CreateLocalizedDirectory(musicPath);
				// Videos
				string vedioPath = System.IO.Path.Combine(Settings.Default.DefaultVideoDir, TargetDevice.ID);
				CreateLocalizedDirectory(vedioPath);

				this._isAutoSyncOngoing = true;
				this.RaisePropertyChanged("IsAutoSyncAvailable");

				// Reset so that the count compared against TotalFileCounts covers only this run.
				needAutoSyncFileCount = 0;
				_CurrentAutoSyncItem = new AutoSyncItems(this.AutoSyncProperty.Kinds, this.AutoSyncProperty.Action, TargetDevice);
				DateTime now = DateTime.Now;
				this._CurrentAutoSyncItem.SyncStartTime = now;
				this._CurrentAutoSyncItem.Children.ForEach(item => {
					item.SessionTime = now;
				});
				this.StartDateTime = now;
				this.RaisePropertyChanged("SyncTransferState");
				this.AutoSyncList.Add(_CurrentAutoSyncItem);
				AutoSyncMessage syncMsg = new AutoSyncMessage(this.AutoSyncProperty.Kinds, this.AutoSyncProperty.Action) { ID = this.LocalDevice.ID };
				this.SocketChannel.SendCommand(syncMsg);
			}

		}

		/// <summary>
		/// Cancels every child through Cancel, then empties and drops the run; _CurrentAutoSyncItem
		/// still refers to the emptied run afterwards.
		/// </summary>
		public void CancelSyncPhone() {

			if(_CurrentAutoSyncItem == null) {
				return;
			}
			foreach(ItemInfoBase item in _CurrentAutoSyncItem.Children) {
				this.Cancel(item);
			}
			this._CurrentAutoSyncItem.Children.Clear();
			this.AutoSyncList.Remove(_CurrentAutoSyncItem);
			this._isAutoSyncOngoing = false;
			this.RaisePropertyChanged("SyncTransferState");
		}

		/// <summary>
		/// SMS functions
		/// </summary>

		bool isSmsStarted = false;

		public bool SMSisStarted()
		{
			return isSmsStarted;
		}

		/// <summary>
		/// The start request is sent only for a mobile peer on Ethernet or Wireless. Once this
		/// point is reached, isSmsStarted is set true in every case, so later calls return at once
		/// and incoming SMS requests are handled. The SMSStarted response can also set the flag.
		/// </summary>
		public void StartSMS()
		{
			if (isSmsStarted)
			{
				return;
			}

			if (TargetDevice.Type == DeviceType.Mobile)
			{
				if (NetworkType == NetworkType.Ethernet
					|| NetworkType == NetworkType.Wireless)
				{
					SMSBatchLoadDialogsCompleted = false;
					SMSRequestMessage msg = new SMSRequestMessage()
					{
						RequestType = SMSRequestType.StartSMS
					};
					SocketChannel.SendCommand(msg);
				}
			}
			isSmsStarted = true;
		}

		/// <summary>
		/// Dialogs are pulled at most once per context: PullDialogs sets SMSBeginLoadDialogs and
		/// nothing in this class sets it back.
		/// </summary>
		public void PullSMSData()
		{
			if (!isSmsStarted)
			{
				return;
			}

			if (!SMSBeginLoadDialogs)
			{
				PullDialogs();
			}
		}

		private void PullDialogs()
		{
			SMSBeginLoadDialogs = true;
			var msg = new SMSRequestMessage()
			{
				RequestType = SMSRequestType.PullDialog
			};
			SocketChannel.SendCommand(msg);
		}

		public void DeleteSMSDialog(int dialogId)
		{
			var msg = new SMSRequestMessage()
			{
				RequestType = SMSRequestType.DeleteDialog,
				DialogueID = dialogId
			};
			SocketChannel.SendCommand(msg);
		}

		public void SendTotalCountMessageRequest()
		{
			var msg = new SMSRequestMessage()
			{
				RequestType = SMSRequestType.MessageTotalCount
			};
			SocketChannel.SendCommand(msg);
		}

		public void DelSMSMessage(SMSMessage msg)
		{
			var requestMsg = new SMSRequestMessage()
			{
				MessageID = msg.ID,
				RequestType = SMSRequestType.DeleteMessage
			};
			SocketChannel.SendCommand(requestMsg);
		}

		/// <summary>
		/// Sends the given message's ID, dialog ID and date as the reference point; the answer
		/// comes back as a MessageList response raised through SMSMessagesReceived.
		/// </summary>
		public void PullSMSMessgeBefore(SMSMessage msg)// For Scroll View Down
		{
			var requestMsg = new SMSRequestMessage()
			{
				MessageID = msg.ID,
				DialogueID = msg.DialogueID,
				LastDate = msg.LongDate,
				RequestType = SMSRequestType.PullMessage
			};
			SocketChannel.SendCommand(requestMsg);
		}

		/// <summary>
		/// The current tick count is the token that pairs the later SendMsgResult response with
		/// this message object, which is kept and updated in place when the result arrives.
		/// Dictionary.Add throws if two sends get the same tick value.
		/// </summary>
		public void SendNewMessage(SMSMessage msg)
		{
			long token = DateTime.Now.Ticks;
			sentNewMessageCacheDic.Add(token, msg);
			var requestMsg = new SMSRequestMessage()
			{
				RequestType = SMSRequestType.SendNewMessage
			};
			List<SMSMessage> messageList = new List<SMSMessage>();
			messageList.Add(msg);
			requestMsg.MessageList = messageList;
			requestMsg.Token = token;
			SocketChannel.SendCommand(requestMsg);
			metricManager.ReportSMS(TargetDevice.ID, true);
		}

		public void UpdateDialog(int dialogId)
		{
			var msg = new SMSRequestMessage()
			{
				RequestType = SMSRequestType.UpdateDialog,
				DialogueID = dialogId
			};
			SocketChannel.SendCommand(msg);
		}

		/// <summary>
		/// Created once in the constructor and, unlike the send manager, kept when the channel
		/// changes.
		/// </summary>
		internal ReceiveFilesManager receiveManager {
			get; private set;
		}

		/// <summary>
		/// Takes over the transfer state of another context for the same peer. Its received and
		/// sent items are appended here and removed from it under its lock, its receive manager
		/// state is merged, and its SMS started flag is copied. A null argument throws
		/// ArgumentException; a context with a different ContextID is left untouched.
		/// </summary>
		public void MergeOtherContext(CoreContext context) {
			if(context == null) {
				throw new ArgumentException();
			}

			if(this.ContextID == context.ContextID) {
				lock(context.syncRoot) {
					this.ReceiveFileList.AddRange(context.ReceiveFileList);
					this.SendFileList.AddRange(context.SendFileList);
					context.ReceiveFileList.Clear();
					context.SendFileList.Clear();
				}
				receiveManager.MergeFromOther(context.receiveManager);

				this.isSmsStarted = context.isSmsStarted;
			}
		}

		/// <summary>
		/// While an auto sync is running, its items are searched first, then ReceiveFileList;
		/// returns null when neither holds the ID.
		/// </summary>
		public ItemInfoBase GetReceiveItems(string fileId) {
			ItemInfoBase item = null;
			lock(syncRoot) {
				if(_isAutoSyncOngoing && _CurrentAutoSyncItem != null) {
					item = _CurrentAutoSyncItem.GetItemByID(fileId);
				}
				if(item == null) {
					item = ReceiveFileList.FirstOrDefault(o => o.FileId == fileId);
				}
			}
			return item;
		}

		/// <summary>
		/// Cancels items that are Transfering or in an error state in the running auto sync, in
		/// SendFileList and in ReceiveFileList, each through the manager for its direction. Pending
		/// items are not changed. No cancel message goes to the peer from here;
		/// DisconnectMessageHandler calls this right after closing the socket.
		/// </summary>
		public void CancelAllOngoingTransferItems() {
			lock(syncRoot) {
				if(_isAutoSyncOngoing && _CurrentAutoSyncItem != null) {
					var syncItems = _CurrentAutoSyncItem.Children;
					if(syncItems != null) {
						syncItems.Where(o => o.State == ItemInfoState.Transfering
											|| o.State == ItemInfoState.SocketError
											|| o.State == ItemInfoState.FileIOError)
									.ToList()
									.ForEach(o => {
										o.State = ItemInfoState.Cancel;
										receiveManager.Cancel(o);
									});
					}
				}
				var sendItems = SendFileList;
				if(sendItems != null) {
					sendItems.Where(o => o.State == ItemInfoState.Transfering
										|| o.State == ItemInfoState.SocketError
										|| o.State == ItemInfoState.FileIOError)
							 .ToList()
							 .ForEach(o => {
								 o.State = ItemInfoState.Cancel;
								 sendManager.Cancel(o);
							 });
				}

				var receiveItems = ReceiveFileList;
				if(receiveItems == null) {
					return;
				}
				receiveItems.Where(o => o.State == ItemInfoState.Transfering
									|| o.State == ItemInfoState.SocketError
									|| o.State == ItemInfoState.FileIOError)
						 .ToList()
						 .ForEach(o => {
							 o.State = ItemInfoState.Cancel;
							 receiveManager.Cancel(o);
						 });
			}
		}

		/// <summary>
		/// Recomputes from the grandchildren whether the run is still going. Once none is Pending
		/// or Transfering, the run is closed: the finish time is set, a success record is stored,
		/// and every syncing child that was not cancelled is forced to Completed at 100 percent
		/// before the sync properties are refreshed. When no run is ongoing it does nothing.
		/// </summary>
		public void UpdateAutoSyncState() {
			lock(syncRoot) {
				if(this._isAutoSyncOngoing && _CurrentAutoSyncItem != null) {
					this._isAutoSyncOngoing = _CurrentAutoSyncItem.GetGrandChildren().Any(o => o.State == ItemInfoState.Transfering || o.State == ItemInfoState.Pending);
					if(!this._isAutoSyncOngoing) {
						this._CurrentAutoSyncItem.SyncFinishedTime = DateTime.Now;
						AutoSyncRecord syncRecord = this._CurrentAutoSyncItem.GetCurrentStatus(AutoSyncResult.success);
						AutoSyncDataBase.Default.AddRecord(syncRecord);
						foreach(ItemInfoBase item in _CurrentAutoSyncItem.GetSyncingChildren()) {
							if(item.State != ItemInfoState.Cancel) {
								item.State = ItemInfoState.Completed;
								item.Progress = 100;
							}
						}
						this.RaisePropertyChanged("TargetDeviceLatestAutoSyncRecord");
						this.RaisePropertyChanged("SyncTransferState");
						this.RaisePropertyChanged("IsAutoSyncAvailable");
					}
				}
			}
		}

		/// <summary>
		/// Only files flagged IsSyncItem under the Move action produce a request to remove the
		/// peer's copy at RemoteFullName.
		/// </summary>
		public void ExcuetAutoSyncMoveAction(ItemInfoBase item) {
			lock(syncRoot) {
				var fileItem = item as FileItem;
				if(fileItem != null && fileItem.IsSyncItem && this.AutoSyncProperty.Action == AutoSyncActionType.Move) {
					RemoveMessage RemoveMsg = new RemoveMessage(item.RemoteFullName);
					SocketChannel.SendCommand(RemoveMsg);
				}
			}
		}

		/// <summary>
		/// The localized display name, taken from the target user name, is set only when the folder
		/// is created, so an existing folder keeps its name.
		/// </summary>
		private void CreateLocalizedDirectory(string path) {
			if(!Directory.Exists(path)) {
				Directory.CreateDirectory(path);
				LocalizedResourceNameHelper.SetLocalizedResourceName(path, TargetDevice.UserName);
			}
		}

		/// <summary>
		/// Raises change notifications so the two computed transfer states are re-read; nothing is
		/// stored.
		/// </summary>
		public void UpdateTransferState() {
			this.RaisePropertyChanged("SendTransferState");
			this.RaisePropertyChanged("TransferState");
		}

		/// <summary>
		/// Bytes moved are summed over Completed, error and Transfering items and divided by the
		/// length of every item not cancelled, so Pending items count only in the total. Example:
		/// 300 of 1200 bytes gives 25. With no length left to measure, the progress is 100.
		/// </summary>
		private void UpdateSendTransferProgress() {
			long transferredBytes = SendFileList.Where(o => o.State == ItemInfoState.Completed
														|| o.State == ItemInfoState.FileIOError
														|| o.State == ItemInfoState.SocketError
														|| o.State == ItemInfoState.Transfering).Sum(s => s.TransferBytes);
			long totalBytes = SendFileList.Where(o => o.State != ItemInfoState.Cancel).Sum(s => s.Length);
			if(totalBytes == 0) {
				this.SendProgress = 100;
				return;
			}
			this.SendProgress = (int)(transferredBytes * 100 / totalBytes);
		}

		private bool IsTransferOngoing() {
			return SendFileList.Any(o => o.State == ItemInfoState.Transfering)
				|| ReceiveFileList.Any(o => o.State == ItemInfoState.Transfering);
		}

		private void AddSendItems(IEnumerable<ItemInfoBase> items) {
			lock(syncRoot) {
				SendFileList.AddRange(items);
			}
		}

		/// <summary>
		/// The send list is searched before the receive list, each under its own lock.
		/// </summary>
		private ItemInfoBase GetSendItem(string id) {
			ItemInfoBase item = null;
			lock(syncRoot) {
				item = SendFileList.FirstOrDefault(o => o.FileId == id);
			}
			if(item != null) {
				return item;
			}
			lock(syncRoot) {
				item = ReceiveFileList.FirstOrDefault(o => o.FileId == id);
			}
			return item;
		}

		/// <summary>
		/// Raised by the send manager; the peer is told before the local item is marked
		/// FileIOError.
		/// </summary>
		private void HandleItemTransferError(ItemInfoBase item) {
			TransferErrorMessage errorMsg = new TransferErrorMessage(item.FileId, this.LocalDevice.ID);
			SocketChannel.SendCommand(errorMsg);
			item.State = ItemInfoState.FileIOError;
			this.UpdateTransferState();
		}

		/// <summary>
		/// Used when a received folder completes; tells the peer the item is done and refreshes the
		/// states.
		/// </summary>
		private void HandleItemTransferComplete(ItemInfoBase item) {
			TransferCompleteMessage completeMsg = new TransferCompleteMessage(item.FileId, this.LocalDevice.ID);
			SocketChannel.SendCommand(completeMsg);
			this.UpdateTransferState();
		}

		/// <summary>
		/// Rebuilds the local path the file would have after sync from its name, media store ID,
		/// remote user and ID and MIME type, and reports whether a file is already there.
		/// </summary>
		private bool IsSyncMediaItemExist(FileItem item) {
			string path = FileNamingHelper.RebuildAbsolutePathByMimeType(item.Name, item.MediaStoreId, item.Remote?.UserName, item.Remote?.ID, MimeTypeHelper.GetMimeType(item.Name), "");
			return File.Exists(path);
		}

		internal void ResumeMessageHandler(string json) {
			this.ResumeSend();
		}

		/// <summary>
		/// Handles the peer's list of items it wants resumed; a mismatched or unreadable message
		/// throws ArgumentException. Sent items left in SocketError with all bytes already written
		/// are first counted Completed. Each listed item found in SendFileList goes back to Pending
		/// with the byte count the peer reports, and the send manager is started. Items collect in
		/// SessionFileList until the peer's TotalFileCounts is reached.
		/// </summary>
		internal void ResumeListMessageHandler(string json) {
			ResumeListMessage msg = Convertor.FromJson<ResumeListMessage>(json);
			if(msg == null || msg.ID != this.ContextID) {
				throw new ArgumentException();
			}
			var contents = msg.Contents;
			if(contents != null) {
				if(SessionFileList.Count() == 0) {
					currentDateTime = DateTime.Now;
				}
				this.SendFileList.Where(file => (file.State == ItemInfoState.SocketError
												   && (file.TransferBytes == file.Length))).ToList().ForEach(item => {
													   item.State = ItemInfoState.Completed;
												   });
				foreach(var item in contents) {
					ItemInfoBase sendItem = null;
					lock(syncRoot) {
						sendItem = this.SendFileList.FirstOrDefault(o => o.FileId == item.FileId);
					}

					if(sendItem != null) {
						sendItem.State = ItemInfoState.Pending;
						sendItem.TransferBytes = item.TransferBytes;
					}
					SessionFileList.Add(item);
				}

				if(SessionFileList.Count > 0) {
					sendManager.Send();
				}
				this.UpdateTransferState();
				if(SessionFileList.Count() == msg.TotalFileCounts) {
					SessionFileList.Clear();
				}
			}
		}

		/// <summary>
		/// for mobile, first stage: pc client, second stage: pc server,
		/// for desktop, first stage: mobile start , second stage: pc client
		/// </summary>
		/// <param name="json"></param>
		internal void ConnectMessageHandler(string json) {
			// For a mobile peer, the device record is rebuilt from the message. The UI is asked to
			// accept the peer only when the device is already trusted or the message carries the
			// random value SecureManager holds for mobiles; otherwise nothing more happens here.
			// For a desktop peer, an AcceptMessage goes back and State becomes Connected, followed
			// by a resume request when the peer is recognised as reconnected.
			ConnectMessage msg = Convertor.FromJson<ConnectMessage>(json);
			if(this.TargetDevice.Type == DeviceType.Mobile) {
				if(msg != null) {
					TargetDevice = Device.FromMessage(msg, this.SocketChannel.RemoteEndPoint);

					SecureManager secureMgr = ServiceLocator.Current.GetInstance<SecureManager>();
					bool goSecureSetup = false;
					if(trustDeviceCollection.TrustDevices.Any(d => d.ID == this.TargetDevice.ID)) {
						goSecureSetup = true;
					} else if(msg.Random == secureMgr.CurrentMobileRandom) {
						goSecureSetup = true;
					}

					if(goSecureSetup) {
						this._LocalMessenger?.Send<CoreContext>(this, CoreMessageTokens.PeerRequestedToken);
					}
				}
			} else if(this.TargetDevice.Type == Models.Core.DeviceType.Desktop) {
				if(msg != null) {
					TargetDevice = Device.FromMessage(msg, this.SocketChannel.RemoteEndPoint);
					var acceptMsg = new AcceptMessage() { ID = this.LocalDevice.ID, RunToken = this.LocalDevice.RunToken };
					this.SocketChannel.SendCommand(acceptMsg);

					// The reconnect check runs before State is set to Connected, which is the
					// assignment that adds this context to ContextCollection.Default.
					bool reconnected = ContextCollection.Default.IsReconnectedDevice(this.TargetDevice.ID, this.TargetDevice.RunToken);
					this.State = ContextState.Connected;
					this.metricManager.ReportConnection(this.targetDevice.ID, this.targetDevice.Type, this.NetworkType);
					if(reconnected) {
						var resumeMsg = new ResumeMessage() { ID = this.LocalDevice.ID };
						this.SocketChannel.SendCommand(resumeMsg);
					}
				}
			}

			// Memory sizes are taken from any non-null message, whichever branch ran.
			if(msg != null && this.TargetDevice != null) {
				this.TargetDevice.MemoryAvailableSize = msg.AvailableSize;
				this.TargetDevice.MemoryTotalSize = msg.TotalSize;
			}
		}

		/// <summary>
		/// State becomes Connected even when the message cannot be parsed; in that case no resume
		/// request is sent. A parsed message's RunToken is stored on the target device.
		/// </summary>
		internal void AcceptMessageHandler(string json) {
			bool reconnected = false;
			AcceptMessage msg = Convertor.FromJson<AcceptMessage>(json);
			if(msg != null) {
				reconnected = ContextCollection.Default.IsReconnectedDevice(msg.ID, msg.RunToken);
				this.targetDevice.RunToken = msg.RunToken;
			}
			this.State = ContextState.Connected;
			if(reconnected) {
				var resumeMsg = new ResumeMessage() { ID = this.LocalDevice.ID };
				this.SocketChannel.SendCommand(resumeMsg);
			}
		}

		internal void RejectMessageHandler(string json) {
			this.State = ContextState.Rejected;
		}

		internal void CancelMessageHandler(string json) {
			this.State = ContextState.Canceled;
		}

		/// <summary>
		/// The socket is closed before the transfers are cancelled, so
		/// CancelAllOngoingTransferItems only changes local state.
		/// </summary>
		internal void DisconnectMessageHandler(string json) {
			this.SocketChannel.Close();
			this.State = ContextState.Disconnected;
			this.CancelAllOngoingTransferItems();
		}

		/// <summary>
		/// SMS message from mobile
		/// </summary>
		internal void SMSRequestMessageHandler(string json)
		{
			// Requests arriving before SMS is started are dropped silently; once SMS is started, a
			// message for another context throws.
			if (!isSmsStarted)
			{
				return;
			}

			SMSRequestMessage msg = Convertor.FromJson<SMSRequestMessage>(json);
			if (msg == null || msg.ID != this.ContextID)
			{
				throw new ArgumentException();
			}
			switch (msg.RequestType)
			{

				case SMSRequestType.ReceiveNewMessage:
					// mobile receives a msg, display the msg to user
					// mobile sends the msg, send ACK to the msg sender
					// desktop sends the msg, send ACK to the msg sender
					foreach (SMSMessage m in msg.MessageList)
					{
						// A cached contact replaces the message's own only when its ID is known;
						// otherwise the contact sent with the message stays.
						m.FromContact = FindContactInContactList(m.FromContactID) ?? m.FromContact;
						m.ToContact = FindContactInContactList(m.ToContactID) ?? m.ToContact;
						SMSNewMessageReceived?.Invoke(this, m);
						metricManager.ReportSMS(TargetDevice.ID, false);
					}
					break;
				case SMSRequestType.SendNewMessage: // Only Phone will send this command
					foreach (SMSMessage m in msg.MessageList)
					{
						m.FromContact = FindContactInContactList(m.FromContactID) ?? m.FromContact;
						m.ToContact = FindContactInContactList(m.ToContactID) ?? m.ToContact;
						SMSNewMessageReceived?.Invoke(this, m);
					}
					break;
				case SMSRequestType.DeleteMessage:
					SMSDeleteMessageByPhone?.Invoke(this, msg.MessageID);
					break;
				case SMSRequestType.MarkMsgAlreadyRead:
					foreach (SMSMessage m in msg.MessageList)
					{
						SMSMessageAlreadyRead?.Invoke(this, m);
					}
					break;
				case SMSRequestType.MessageTotalCount:
					break;
			}
		}

		/// <summary>
		/// Negative IDs give null without a lookup, and IDs not in the cache also give null.
		/// </summary>
		private SMSContact FindContactInContactList(int id)
		{
			if (id < 0)
				return null;
			if(CurrentContactDic.ContainsKey(id))
			{
				return CurrentContactDic[id];
			}
			return null;
		}

		/// <summary>
		/// SMS message from mobile
		/// </summary>
		internal void SMSResponseMessageHandler(string json)
		{
			// Unlike SMSRequestMessageHandler, responses are processed whether or not SMS is
			// started, and the SMSStarted response is one of them.
			SMSResponseMessage msg = Convertor.FromJson<SMSResponseMessage>(json);
			if (msg == null || msg.ID != this.ContextID)
			{
				throw new ArgumentException();
			}
			switch (msg.ResponseType)
			{
				case SMSResponseType.DialogList:
					var msgList = msg.MessageList;
					if(msgList != null)
					{
						foreach(var m in msgList)
						{
							// Only non-negative IDs are looked up, and an ID missing from the
							// cache sets the contact to null instead of keeping the one sent,
							// unlike the request handler.
							if(m.FromContactID >= 0)
							{
								m.FromContact = FindContactInContactList(m.FromContactID);
							}
							if(m.ToContactID >= 0)
							{
								m.ToContact = FindContactInContactList(m.ToContactID);
							}
						}
						SMSDialogInfoReceived?.Invoke(this, msgList.ToList());
					}

					// Each batch overwrites the flag, so it is true only after the batch marked
					// last, and SMSDialogLoadedCompleted fires for that batch.
					SMSBatchLoadDialogsCompleted = msg.IsLastBatch;
					if (SMSBatchLoadDialogsCompleted)
					{
						SMSDialogLoadedCompleted?.Invoke(this);
					}
					break;
				case SMSResponseType.ContactList:
					var contactList = msg.ContactList;
					if(contactList != null)
					{
						// The event gets a copy of the batch before the contacts are added to the
						// list and dictionary, so handlers called here cannot yet find these
						// contacts through FindContactInContactList.
						SMSContactReceived?.Invoke(this, contactList.ToList());
						CurrentContactList.AddRange(contactList);
						foreach(var c in contactList)
						{
							CurrentContactDic[c.ID] = c;
						}
					}
					
					break;
				case SMSResponseType.MessageList:
					var messageList = msg.MessageList;
					if(messageList != null)
					{
						foreach (var m in messageList)
						{
							if (m.FromContactID >= 0)
							{
								m.FromContact = FindContactInContactList(m.FromContactID);
							}
							if (m.ToContactID >= 0)
							{
								m.ToContact = FindContactInContactList(m.ToContactID);
							}
						}
						SMSMessagesReceived?.Invoke(this, messageList.ToList());
					}
					break;
				case SMSResponseType.MessageTotalCount:
					break;
				case SMSResponseType.SMSStarted:
					if (msg.ActionResult == SMSRequestActionResult.Successed)
					{
						isSmsStarted = true;
					}
					break;
				case SMSResponseType.SendMsgResult:
					// A token not found in the cache is ignored. On success, exactly one returned
					// message is expected: its IDs, date, type, read status and recipient are
					// copied onto the cached message, which becomes Complete. Any other count
					// marks it Failed. Only a failure reply raises SMSUpdateDialogByMessage.
					if (sentNewMessageCacheDic.ContainsKey(msg.Token))
					{
						var sentMsg = sentNewMessageCacheDic[msg.Token];
						if (msg.ActionResult == SMSRequestActionResult.Successed)
						{
							var sentMsgInfo = msg.MessageList;
							if(sentMsgInfo != null && sentMsgInfo.Count() == 1)
							{
								var sentMsgData = sentMsgInfo.ToList()[0];
								sentMsg.DialogueID = sentMsgData.DialogueID;
								sentMsg.ID = sentMsgData.ID;
								sentMsg.LongDate = sentMsgData.LongDate;
								sentMsg.ToContactID = sentMsgData.ToContactID;
								if (sentMsg.ToContactID >= 0)
								{
									sentMsg.ToContact = FindContactInContactList(sentMsg.ToContactID);
								}
								else
								{
									sentMsg.ToContact = sentMsgData.ToContact;
								}
								sentMsg.StrDate = sentMsgData.StrDate;
								sentMsg.Type = sentMsgData.Type;
								sentMsg.ReadStatus = sentMsgData.ReadStatus;
								sentMsg.Status = SMS_Status.Complete;
							}
							else
							{
								sentMsg.Status = SMS_Status.Failed;
							}
						}
						else
						{
							sentMsg.StrDate = msg.StrDate;
							sentMsg.Status = SMS_Status.Failed;
							SMSUpdateDialogByMessage?.Invoke(this, sentMsg);
						}
					}
					break; // Displayed in SingleDialogWindow, not SMS View
				case SMSResponseType.UpdateDialogResult:
					var dataList = msg.MessageList;
					if(dataList != null)
					{
						foreach(var m in dataList)
						{
							if(m.ToContactID >= 0)
							{
								m.ToContact = FindContactInContactList(m.ToContactID);
							}
							if(m.FromContactID >= 0)
							{
								m.FromContact = FindContactInContactList(m.FromContactID);
							}
						}
						// Contacts are resolved in every case, but the dialog event fires only for
						// a successful result.
						if (msg.ActionResult == SMSRequestActionResult.Successed)
						{
							SMSDialogInfoReceived?.Invoke(this, dataList.ToList());
						}
					}
					break;
			}
		}

		/// <summary>
		/// Handles the peer's announcement of files it is about to send. Each entry becomes a
		/// Pending FileItem or DirectoryItem stored under config.DefaultDir with only its file name
		/// kept, so the remote folder path is not reproduced at this level. Lists flagged for auto
		/// sync feed the current run. Other lists go to ReceiveFileList and, once all batches have
		/// arrived, are passed on through FileListReceived.
		/// </summary>
		internal void FileListMessageHandler(string json) {
			FileListMessage msg = Convertor.FromJson<FileListMessage>(json);
			if(msg == null || msg.ID != this.ContextID) {
				throw new ArgumentException();
			}

			var contents = msg.Contents;
			if(contents != null) {
				//If the file list is received is more than one time, subsequen transfer list message's 
				// time stamp should be the same as the first one.
				if(SessionFileList.Any() == false) {
					currentDateTime = DateTime.Now;
				}

				List<ItemInfoBase> list = contents.Select(o => {
					var storedFullName = System.IO.Path.Combine(config.DefaultDir, System.IO.Path.GetFileName(o.FullName));
					if(o.Type == ItemInfoType.File) {
						return (ItemInfoBase)new FileItem(new FileInfo(storedFullName), o.FileId) {
							SessionTime = currentDateTime,
							State = ItemInfoState.Pending,
							Remote = TargetDevice,
							Local = LocalDevice,
							RemoteFullName = o.FullName,
							Length = o.Length,
							Root = null,
							Parent = null,
							IsReceived = true,
							MediaStoreId = o.MediaStoreId
						};
					} else {
						return new DirectoryItem(new DirectoryInfo(storedFullName), true, o.FileId) {
							SessionTime = currentDateTime,
							State = ItemInfoState.Pending,
							Remote = TargetDevice,
							Local = LocalDevice,
							RemoteFullName = o.FullName,
							Length = o.Length,
							Root = null,
							Parent = null,
							IsReceived = true
						};
					}
				}).ToList();

				// Every entry here is cast to FileItem. Files that already exist locally are not
				// transferred again, and under the Move action the peer is told to remove them.
				// needAutoSyncFileCount counts both kinds, so completion is measured against
				// TotalFileCounts. Example: 30 files in batches of 20 and 10, with 5 already
				// present, reach the count of 30 on the second batch with 25 children added.
				if(msg.IsForAutoSync) {
					List<ItemInfoBase> AutoSyncFileList = new List<ItemInfoBase>();
					foreach(ItemInfoBase item in list) {
						FileItem fileItem = (FileItem)item;
						if(IsSyncMediaItemExist(fileItem)) {
							lock(syncRoot) {
								if(_isAutoSyncOngoing && this.AutoSyncProperty.Action == AutoSyncActionType.Move) {
									//Need to delete file associated with the phone if the action is move
									RemoveMessage removeMsg = new RemoveMessage(item.RemoteFullName);
									SocketChannel.SendCommand(removeMsg);
								}
							}

						} else {
							fileItem.IsSyncItem = true;
							AutoSyncFileList.Add(fileItem);
						}
					}
					this.needAutoSyncFileCount += list.Count;
					_CurrentAutoSyncItem.AddChildren(AutoSyncFileList.ToList());
					if(this.needAutoSyncFileCount == msg.TotalFileCounts) {
						_CurrentAutoSyncItem.CheckNoFileChildren();
						this.FileListReceived?.Invoke(this, _CurrentAutoSyncItem.GetSyncingChildren());
					}
					// Only the files still needed are sent back to the peer as file-list messages
					// with the auto sync flag set.
					List<Message> FileListMessages = new FileListSplitHelper(this.LocalDevice.ID, AutoSyncFileList, true).GetAllFileListMessage();

					if(FileListMessages != null) {
						FileListMessages.ForEach(msg2 => {
							SocketChannel.SendCommand(msg2);
						});
						this.UpdateTransferState();
					}
					// When the last batch has arrived and nothing needs transferring, for instance
					// because every file already existed, the run is closed here with a success
					// record, the same way UpdateAutoSyncState closes it.
					if(needAutoSyncFileCount == msg.TotalFileCounts && _CurrentAutoSyncItem.GetGrandChildrenLength() == 0) {
						this._isAutoSyncOngoing = false;
						this._CurrentAutoSyncItem.SyncFinishedTime = DateTime.Now;
						AutoSyncRecord syncRecord = this._CurrentAutoSyncItem.GetCurrentStatus(AutoSyncResult.success);
						AutoSyncDataBase.Default.AddRecord(syncRecord);
						foreach(ItemInfoBase item in _CurrentAutoSyncItem.GetSyncingChildren()) {
							item.State = ItemInfoState.Completed;
							item.Progress = 100;
						}
						this.RaisePropertyChanged("TargetDeviceLatestAutoSyncRecord");
						this.RaisePropertyChanged("SyncTransferState");
						this.RaisePropertyChanged("IsAutoSyncAvailable");
					}

				} else {
					lock(syncRoot) {
						this.ReceiveFileList.AddRange(list);
						this.UpdateTransferState();
					}
					// A batch larger than the announced total is not added to the session, and the
					// session completes only when its count equals the total exactly. Example: a
					// total of 50 in batches of 30 and 20 raises FileListReceived once, with all
					// 50 items, after the second batch.
					if(list.Count() <= msg.TotalFileCounts) {
						list.ForEach(o => SessionFileList.Add(o));
					}

					if(SessionFileList.Count() == msg.TotalFileCounts) {
						FileListReceived?.Invoke(this, SessionFileList.ToList());
						SessionFileList.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Creates the local folder for a received directory item. The base is config.DefaultDir
		/// for a desktop peer and the phone files path otherwise. A root message maps to base/item
		/// name, which also becomes the item's FullName; a nested one maps to base/item
		/// name/relative path/name. A path that resolves outside the base throws before anything is
		/// created. If the item's byte count equals its length, it is marked Completed and the peer
		/// is told.
		/// </summary>
		internal void FolderDataMessageHandler(string json) {
			FolderDataMessage folderMsg = Convertor.FromJson<FolderDataMessage>(json);
			if(folderMsg == null || folderMsg.ID != this.ContextID) {
				throw new ArgumentException();
			}

			ItemInfoBase item = null;
			lock(syncRoot) {
				item = ReceiveFileList.FirstOrDefault(o => o.FileId == folderMsg.FolderID);
			}
			if(item != null) {
				string baseDir = TargetDevice.Type == DeviceType.Desktop ? config.DefaultDir : config.DefaultPhoneFilesPath;
				string folderName = System.IO.Path.Combine(baseDir, item.Name);
				if(!folderMsg.IsRoot) {
					folderName = System.IO.Path.Combine(folderName, folderMsg.RelativePath);
					folderName = System.IO.Path.Combine(folderName, folderMsg.Name);
				}
				if(!IsPathInsideFolder(baseDir, folderName)) {
					throw new ArgumentException();
				}
				FileNamingHelper.CreateHierarchicalDir(folderName);
				if(folderMsg.IsRoot) {
					item.FullName = folderName;
				}
				item.TransferBytes += 0;
				if(item.TransferBytes == item.Length) {
					item.State = ItemInfoState.Completed;
				}
				if(item.State == ItemInfoState.Completed) {
					HandleItemTransferComplete(item);
				}
			}
		}

		/// <summary>
		/// Both paths are made absolute, stripped of trailing separators and given exactly one,
		/// then compared by prefix without regard to case. The added separator keeps a sibling such
		/// as C:\Inbox from matching base C:\In, and the base itself counts as inside. An empty
		/// argument stands for the current directory. Example: base C:\In and path C:\In\..\Out
		/// resolve to C:\In\ and C:\Out\, so the result is false.
		/// </summary>
		private static bool IsPathInsideFolder(string baseDir, string path) {
			char[] separators = { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
			string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(separators) + System.IO.Path.DirectorySeparatorChar;
			string full = System.IO.Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(separators) + System.IO.Path.DirectorySeparatorChar;
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Cancel message will be sent by both receiver and sender.
		/// </summary>
		/// <param name="json"></param>
		internal void CancelTransferMessageHandler(string json) {
			// The item is looked up as a received one first, including the running auto sync, and
			// then in SendFileList. A received item also updates the auto sync state.
			CancelTransferMessage cancelMsg = Convertor.FromJson<CancelTransferMessage>(json);
			if(cancelMsg?.ID != this.ContextID) {
				throw new ArgumentException();
			}
			ItemInfoBase item = this.GetReceiveItems(cancelMsg.ItemId);
			if(item != null) {
				item.State = ItemInfoState.Cancel;
				receiveManager.Cancel(item);
				this.UpdateTransferState();
				this.UpdateAutoSyncState();
			} else {
				lock(syncRoot) {
					item = SendFileList.FirstOrDefault(o => o.FileId == cancelMsg.ItemId);
				}
				if(item != null) {
					item.State = ItemInfoState.Cancel;
					sendManager.Cancel(item);
					this.UpdateTransferState();
				}
			}

			// A phone info request follows every cancel, whether or not the item was found;
			// PhoneInfoMessageHandler applies the reply to the target's memory sizes.
			var phoneInfoMsg = new PhoneInfoMessage { ID = this.LocalDevice.ID };
			this.SocketChannel.SendCommand(phoneInfoMsg);
		}

		/// <summary>
		/// Same lookup order as a cancel, but the item is only marked FileIOError and no transfer
		/// manager is called.
		/// </summary>
		internal void TransferErrorMessageHandler(string json) {
			TransferErrorMessage transferErrorMsg = Convertor.FromJson<TransferErrorMessage>(json);
			if(transferErrorMsg?.ID != this.ContextID) {
				throw new ArgumentException();
			}
			ItemInfoBase item = this.GetReceiveItems(transferErrorMsg.ItemId);
			if(item != null) {
				item.State = ItemInfoState.FileIOError;
				this.UpdateTransferState();
				this.UpdateAutoSyncState();
			} else {
				lock(syncRoot) {
					item = SendFileList.FirstOrDefault(o => o.FileId == transferErrorMsg.ItemId);
				}
				if(item != null) {
					item.State = ItemInfoState.FileIOError;
					this.UpdateTransferState();
				}
			}

			var phoneInfoMsg = new PhoneInfoMessage { ID = this.LocalDevice.ID };
			this.SocketChannel.SendCommand(phoneInfoMsg);
		}

		/// <summary>
		/// Updates the target's free and total memory from the peer's reply.
		/// </summary>
		internal void PhoneInfoMessageHandler(string json) {
			PhoneInfoMessage infoMsg = Convertor.FromJson<PhoneInfoMessage>(json);
			if(infoMsg == null || infoMsg.ID != this.ContextID) {
				throw new ArgumentException();
			}
			this.TargetDevice.MemoryAvailableSize = infoMsg.AvailableSize;
			this.TargetDevice.MemoryTotalSize = infoMsg.TotalSize;
		}

		/// <summary>
		/// Only sent items are completed here: the peer confirms a file this side sent, and the
		/// send manager is told of the new state.
		/// </summary>
		internal void TransferCompleteMessageHandler(string json) {
			TransferCompleteMessage transferCompleteMsg = Convertor.FromJson<TransferCompleteMessage>(json);
			if(transferCompleteMsg?.ID != this.ContextID) {
				throw new ArgumentException();
			}
			ItemInfoBase item = null;
			lock(syncRoot) {
				item = SendFileList.FirstOrDefault(o => o.FileId == transferCompleteMsg.ItemId);
			}
			if(item != null) {
				item.Progress = 100;
				item.State = ItemInfoState.Completed;
				this.sendManager.ManagerItemState(item);
				this.UpdateTransferState();
			}

			var phoneInfoMsg = new PhoneInfoMessage { ID = this.LocalDevice.ID };
			this.SocketChannel.SendCommand(phoneInfoMsg);
		}

		/// <summary>
		/// Progress callback registered on the channel for bytes written. Bytes count only while
		/// the item is Transfering. Example: Length 2000 with TransferBytes reaching 500 gives
		/// Progress 25, and a zero-length item stays at 0. The overall SendProgress is recomputed
		/// on every call, even for unknown IDs.
		/// </summary>
		private void NotifyItemTransferChanged(string id, int length) {
			ItemInfoBase item = null;
			lock(syncRoot) {
				item = SendFileList.FirstOrDefault(o => o.FileId == id);
			}
			if(item != null && item.State == ItemInfoState.Transfering) {
				item.TransferBytes += length;
				item.Progress = item.Length == 0 ? 0 : (int)(item.TransferBytes * 100 / item.Length);
			}

			this.UpdateSendTransferProgress();
		}

		/// <summary>
		/// Registered with the channel; returns true only for a sent item that is currently
		/// Transfering, so cancelled or failed items answer false.
		/// </summary>
		private bool PreCheckItemState(String id) {
			ItemInfoBase item = null;
			lock(syncRoot) {
				item = SendFileList.FirstOrDefault(o => (o.FileId == id));
			}
			if(item != null && item.State == ItemInfoState.Transfering) {
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Drives State from the password checker. PwdRequired stands in a desktop device carrying
		/// the user name from the checker and asks the UI to handle the request. VerifyFail clears
		/// Password and ends in SecuredVerifyFailed. VerifyOK installs the AesSic from the checker
		/// on the channel and, on the opening side, sends the ConnectMessage that starts the device
		/// exchange. A cancelled check counts as Rejected for the opening side and Canceled for the
		/// other.
		/// </summary>
		private void OnPasswordCheckStateChanged(PasswordCheckState state, object stateData) {
			switch(state) {
				case PasswordCheckState.PwdRequired:
					this.TargetDevice = new Device() { UserName = (string)stateData, Type = DeviceType.Desktop };
					this._LocalMessenger?.Send<CoreContext>(this, CoreMessageTokens.PeerRequestedToken);
					break;
				case PasswordCheckState.StartPwdCheck:
					this.State = ContextState.SecureConnecting;
					break;
				case PasswordCheckState.VerifyFail:
					this.Password = string.Empty;
					this.State = ContextState.SecuredVerifyFailed;
					break;
				case PasswordCheckState.VerifyOK:
					this.SocketChannel.AesSic = (AesSic)stateData;
					this.State = ContextState.SecuredConnected;

					if(this.IsConnectionInitiator) {
						var msg = new ConnectMessage(this.LocalDevice);
						this.SocketChannel.SendCommand(msg);
					}
					break;
				case PasswordCheckState.CancelPwdCheck:
					if(this.IsConnectionInitiator) {
						this.State = ContextState.Rejected;
					} else {
						this.State = ContextState.Canceled;
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// A null message gets past the ID check only when ContextID is also null; the null test
		/// then keeps the event from firing.
		/// </summary>
		public void BrowseCountResultHandler(string json) {
			BrowseCountResultMessage msg = Convertor.FromJson<BrowseCountResultMessage>(json);
			if(msg?.ID != this.ContextID) {
				throw new ArgumentException();
			}
			if(msg != null) {
				this.PhoneItemsCountReceived?.Invoke(msg.Type, msg.Path, msg.Count);
			}
		}

		public void BrowseItemsResultHandler(string json) {
			BrowseItemsResultMessage message = Convertor.FromJson<BrowseItemsResultMessage>(json);
			if(message == null || message.ID != this.ContextID) {
				throw new ArgumentException();
			}
			List<PhoneItemInfo> itemInfos = new List<PhoneItemInfo>();
			// Files and Audio pages list both files and folders. For other browse types only files
			// are listed. Each file without a local thumbnail is remembered in phoneItemInfoDic
			// and requested from the peer in one pull message with the thumbnail flag set.
			if(message.Type == BrowseType.Files || message.Type == BrowseType.Audio) {
				if(message.FileItems != null && message.FileItems.Count > 0) {
					itemInfos.AddRange(message.FileItems.Select(
									ff => {
										ff.Remote = this.TargetDevice;
										ff.Local = this.LocalDevice;
										ff.Name = Path.GetFileName(ff.FullName);
										return new PhoneItemInfo(ff, message.Type);
									}));
				}
				if(message.DirectoryItems != null && message.DirectoryItems.Count > 0) {
					itemInfos.AddRange(message.DirectoryItems.Select(
									dd => {
										dd.Remote = this.TargetDevice;
										dd.Local = this.LocalDevice;
										dd.Name = Path.GetFileName(dd.FullName);
										return new PhoneItemInfo(dd, message.Type);
									}));
				}
			} else {
				if(message.FileItems != null && message.FileItems.Count > 0) {
					var listIDs = new List<string>();
					foreach(var ff in message.FileItems) {
						ff.Remote = this.TargetDevice;
						ff.Local = this.LocalDevice;
						ff.Name = Path.GetFileName(ff.FullName);
						var newPhoneItem = new PhoneItemInfo(ff, message.Type);
						if(!newPhoneItem.HasThumbnail()) {
							listIDs.Add(ff.MediaStoreId);
							phoneItemInfoDic[ff.MediaStoreId] = newPhoneItem;
						}
						itemInfos.Add(newPhoneItem);
					}
					if(listIDs.Count > 0) {
						var newMsg = new PullMessage(this.LocalDevice.ID, message.Type, listIDs, true);
						this.SocketChannel.SendCommand(newMsg);
					}
				}
			}
			this.PhoneItemsReceived?.Invoke(message.Type, message.Path, message.Index, itemInfos);
		}

		/// <summary>
		/// Rebuilds a contact photo sent in packages, and only messages whose Type is 0 are
		/// handled. The first package for a token creates a tracker with one zero flag per
		/// announced package and a buffer of the announced total length. Each package sets its flag
		/// and copies its data at its offset. When every flag is set, the bytes are decoded, each
		/// contact whose PhotoId equals the token gets the largest square crop on the UI thread,
		/// and the tracker is removed.
		/// </summary>
		public void SMSImageMessageHandler(DataMessage msg) {
			SMSImageMessage imageMsg = (SMSImageMessage)msg;
			if (imageMsg == null) {
				throw new ArgumentException();
			}
			if(imageMsg != null && imageMsg.ID != this.ContextID) {
				throw new ArgumentException();
			}
			if(imageMsg.Type == 0) {
				SMSImageMessageTracker tracker = null;
				if(this.smsImageMessageTrackers.ContainsKey(imageMsg.Token)) {
					tracker = this.smsImageMessageTrackers[imageMsg.Token];
					tracker.PackageMonitorList[imageMsg.PackageIndex] = 1;
					System.Array.Copy(imageMsg.Data, 0, tracker.Content, imageMsg.Offset, imageMsg.Data.Length);
				} else {
					tracker = new SMSImageMessageTracker();
					tracker.PackageMonitorList = new List<int>(imageMsg.PackageTotalCount);
					for(int i = 0; i < imageMsg.PackageTotalCount; i++) {
						tracker.PackageMonitorList.Add(0);
					}
					tracker.PackageMonitorList[imageMsg.PackageIndex] = 1;
					tracker.Content = new Byte[imageMsg.TotalDataLength];
					System.Array.Copy(imageMsg.Data, 0, tracker.Content, imageMsg.Offset, imageMsg.Data.Length);
					this.smsImageMessageTrackers.Add(imageMsg.Token, tracker);
				}
				if(tracker != null) {
					bool complete = true;
					for(int i = 0; i < tracker.PackageMonitorList.Count; i++) {
						if(tracker.PackageMonitorList[i] == 0) {
							complete = false;
							break;
						}
					}
					if(complete) {

						{
							// The stream is not disposed: GDI+ reads it for the bitmap's life, up to the queued crop.
							var map = new System.Drawing.Bitmap(new MemoryStream(tracker.Content));
							foreach(var contact in this.CurrentContactList) {
								if(contact.PhotoId == imageMsg.Token) {
									DispatcherHelper.CheckBeginInvokeOnUI(() => {
										var newmap = map.ToMaxSquareInMap();
										if(newmap != null) {
											contact.Image = newmap.ToBitmapSource();
											newmap.Dispose();
										}
									});
								}
							}
							this.smsImageMessageTrackers.Remove(imageMsg.Token);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes a thumbnail requested by BrowseItemsResultHandler to the item's DefaultThumbnail
		/// path. Items with no path are skipped and keep their dictionary entry. An existing file
		/// is deleted first because FileMode.CreateNew fails when the file exists. After writing,
		/// the item reloads its thumbnail and its entry is removed, so a second thumbnail for the
		/// same media ID is ignored.
		/// </summary>
		public void ThumbnailMessageHandler(DataMessage msg) {
			ThumbnailMessage thumbnailMsg = (ThumbnailMessage)msg;
			if (thumbnailMsg == null) {
				throw new ArgumentException();
			}
			if(thumbnailMsg != null && thumbnailMsg.ID != this.ContextID) {
				throw new ArgumentException();
			}
			if(this.phoneItemInfoDic.ContainsKey(thumbnailMsg.MediaId)) {
				var item = this.phoneItemInfoDic[thumbnailMsg.MediaId];
				if(item == null || string.IsNullOrEmpty(item.DefaultThumbnail)) {
					return;
				}
				if(File.Exists(item.DefaultThumbnail)) {
					File.Delete(item.DefaultThumbnail);
				}
				using(FileStream fs = new FileStream(item.DefaultThumbnail, FileMode.CreateNew, FileAccess.Write, FileShare.Read, thumbnailMsg.Thumbnail.Length, FileOptions.WriteThrough | FileOptions.Asynchronous)) {
					fs.Write(thumbnailMsg.Thumbnail, 0, thumbnailMsg.Thumbnail.Length);
				}
				item.UpdateThumbnail();
				this.phoneItemInfoDic.Remove(thumbnailMsg.MediaId);
			}
		}

		/// <summary>
		/// Drops the pairing: the socket is closed, the peer is removed from trusted devices and
		/// State returns to Idle.
		/// </summary>
		public void UnpairMessageHandler(string json) {
			UnpairMessage msg = Convertor.FromJson<UnpairMessage>(json);
			if(msg?.ID != this.ContextID) {
				throw new ArgumentException();
			}
			this.SocketChannel.Close();
			this.trustDeviceCollection.Remove(this.TargetDevice.ID);
			this.State = ContextState.Idle;
		}

		/// <summary>
		/// Setting State to Failed also clears the auto sync settings and the SMS flag. Every
		/// Pending or Transfering item in the send list, the receive list and all auto sync runs is
		/// then marked SocketError and reported to the matching manager. ResumeSend and
		/// ResumeListMessageHandler later pick up these SocketError items.
		/// </summary>
		private void OnSocketFaulted() {
			this.State = ContextState.Failed;
			lock(syncRoot) {
				this.SendFileList.ForEach(o => {
					if(o.State == ItemInfoState.Pending
						|| o.State == ItemInfoState.Transfering) {
						o.State = ItemInfoState.SocketError;
						sendManager.ManagerItemState(o);
					}
				});
				this.ReceiveFileList.ForEach(o => {
					if(o.State == ItemInfoState.Pending
						|| o.State == ItemInfoState.Transfering) {
						o.State = ItemInfoState.SocketError;
						receiveManager.ManagerItemState(o);
					}
				});
				this.AutoSyncList.ForEach(o => {
					o.Children.ForEach(c => {
						if(c.State == ItemInfoState.Pending
							|| c.State == ItemInfoState.Transfering) {
							c.State = ItemInfoState.SocketError;
							receiveManager.ManagerItemState(c);
						}
					});
				});
			}
		}

		/// <summary>
		/// Reads four fields, each preceded by a 32-bit length as BinaryReader reads it: UTF-8
		/// identity, title and message text, then raw image bytes. The image is written to a
		/// temporary file for the toast, and the file is deleted after a half-second pause. A null
		/// or empty array fails the argument check first, and any exception from reading, writing
		/// or showing is swallowed.
		/// </summary>
		public void NotificationMessageHandler(byte[] bytes) {
			Plus.Foundation.Util.Conditions.CheckArgument(bytes != null && bytes.Length != 0);
			using(var reader = new BinaryReader(new MemoryStream(bytes))) {
				try {
					int length = reader.ReadInt32();
					var identity = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length));

					length = reader.ReadInt32();
					var title = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length));

					length = reader.ReadInt32();
					var message = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length));

					length = reader.ReadInt32();
					var image = reader.ReadBytes(length);
					var fileName = System.IO.Path.GetTempFileName();
					File.WriteAllBytes(fileName, image);
					var toastInfo = new Plus.Foundation.Notification.SimpleToastInfo(fileName, title, message, null);
					notificationManager.ShowSimple(toastInfo);
					Thread.Sleep(500);
					File.Delete(fileName);
				} catch {
				}
			}
		}

		/// <summary>
		/// A message for another context throws; otherwise its type, cause and text are passed to
		/// ErrorHappened.
		/// </summary>
		public void ErrorMessageHandler(string json) {
			ErrorMessage message = Convertor.FromJson<ErrorMessage>(json);
			if(message == null) {
				throw new ArgumentException();
			}
			if(message != null && message.ID != this.ContextID) {
				throw new ArgumentException();
			}
			this.ErrorHappened?.Invoke(message.Type, message.Cause, message.Message);
		}
	}
}
