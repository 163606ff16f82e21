/*
 * Runs the screen for a connected device. A Device chosen through ConnectDevice, or a peer request
 * from the sharable service, becomes the CoreContext held in Current. That context's State changes
 * decide which discovery modes run and when the context is cleared. Its file-list and SMS events
 * are merged into observable collections, which are exposed through CollectionViewSources for
 * binding. The Current setter moves every event subscription from the old context to the new one,
 * so only one context feeds this class at a time. Collection changes caused by context events are
 * dispatched onto the UI thread through DispatcherHelper.
 */
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Interface;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Models.SMS;
using Strings = Midanix.Plus.Resources.Strings;
using Midanix.Plus.Security;
using Midanix.Plus.Util;
using Midanix.Plus.Views;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using PhoneNumbers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace Midanix.Plus.ViewModels
{
    public class ConnectionViewModel : ViewModelBase
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Provides the PC and mobile broadcast and listen modes that this class starts and stops.
        /// ContextPropertyChanged and the Unpair and Disconnect commands choose which modes run
        /// after each change.
        /// </summary>
        private Models.Discovery.IDiscovery discovery;
        /// <summary>
        /// Creates contexts from devices and carries out connect, accept, reject, disconnect,
        /// unpair and sync. Its PeerRequested event is where incoming connection requests enter
        /// this class.
        /// </summary>
        private Models.Interface.ISharable sharable;
        /// <summary>
        /// Stores auto-sync settings per device. Both writes and reads use the target device's ID
        /// as the key.
        /// </summary>
        private Models.Interface.IAutoSyncCollection autoSyncCollection;
        /// <summary>
        /// Holds the device the user chose to connect to. It is cleared when a connection
        /// completes, is cancelled, rejected or reset.
        /// </summary>
        private Models.Core.Device connectDevice;
        private Models.Core.CoreContext current;
        /// <summary>
        /// Backing field of DisplayedDialog. Commands read it directly, so SendMessage relies on
        /// its CanExecute having confirmed a dialog with text and a contact.
        /// </summary>
        private SMSDialog displayedDialog;
        private Configuration configuration;

        /// <summary>
        /// Selects which panel the sync area shows. Sync switches it to ShowSync and
        /// SaveSyncSetting switches it to ShowSaveSettings.
        /// </summary>
        public ShowContextType ShowType
        {
            get { return showType; }
            set
            {
                if (Set(ref showType, value))
                {
                    RaisePropertyChanged("ShowType");
                }
            }
        }

        private ShowContextType showType = ShowContextType.ShowSync;
        /// <summary>
        /// Resolved from the service locator while the object is constructed, because field
        /// initializers run before the constructor body. ShowNotification hands SMS toasts to it.
        /// </summary>
        private Models.Notification.NotificationManager notificationManager = ServiceLocator.Current.GetInstance<Models.Notification.NotificationManager>();

        /// <summary>
        /// Stores the dependencies and subscribes to PeerRequested at once, so a peer can request a
        /// connection before any device is chosen. Each CollectionViewSource wraps its
        /// ObservableCollection; only Items groups, and only Dialogs and Messages sort.
        /// </summary>
        public ConnectionViewModel(Models.Discovery.IDiscovery discovery, Models.Interface.ISharable sharable,
            SecureManager secureManager, IAutoSyncCollection autoSyncCollection, Models.Metrics.MetricManager metircManager,
            Configuration configuration, ITrustDeviceCollection trustDeviceCollection)
        {
            this.discovery = discovery;
            this.sharable = sharable;
            this.secureManager = secureManager;
            this.autoSyncCollection = autoSyncCollection;

            this.sharable.PeerRequested += Sharable_PeerRequested;
            metricManager = metircManager;
            this.configuration = configuration;
            this.trustDeviceCollection = trustDeviceCollection;

            Source = new ObservableCollection<ItemInfoBase>();
            Items = new CollectionViewSource();
            Items.Source = Source;
            // Items that share one SessionTime fall into one group. SendFiles and PullPhoneItem
            // stamp a whole batch with a single DateTime.Now, so the batch shows as one group.
            Items.GroupDescriptions.Add(new PropertyGroupDescription("SessionTime"));

            DialogsSource = new ObservableCollection<SMSDialog>();
            Dialogs = new CollectionViewSource();
            Dialogs.Source = DialogsSource;
            // SortLevel outranks UpdatedDate, so a dialog with a higher SortLevel stays above a
            // more recently updated one.
            Dialogs.SortDescriptions.Add(new SortDescription("SortLevel", ListSortDirection.Descending));
            Dialogs.SortDescriptions.Add(new SortDescription("UpdatedDate", ListSortDirection.Descending));

            MessagesSource = new ObservableCollection<SMSMessage>();
            Messages = new CollectionViewSource();
            Messages.Source = MessagesSource;
            // Messages run oldest to newest within each SortLevel, so messages added with later
            // dates sort toward the end.
            Messages.SortDescriptions.Add(new SortDescription("SortLevel", ListSortDirection.Ascending));
            Messages.SortDescriptions.Add(new SortDescription("Date", ListSortDirection.Ascending));

            ContactsSource = new ObservableCollection<SMSContact>();
            // Adding or removing a dialog can change whether any latest message is unread, so
            // HasUnreadMessage is raised again. This also covers HandlerSMSMessage, which returns
            // early after adding a new dialog.
            DialogsSource.CollectionChanged += DialogsSource_CollectionChanged;
            phoneItemInfoProvider = new PhoneItemInfoProvider();
            // The provider's Context is reassigned in the Current setter, so the browse view lists
            // the items of whichever context is current.
            BrowseView = new VirtualCollectionView(phoneItemInfoProvider);
        }

        private void DialogsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("HasUnreadMessage");
        }

        /// <summary>
        /// Assigning a different context first detaches every handler from the old one and then
        /// attaches them to the new one. Without the detach, a replaced context would keep feeding
        /// messages and state changes into this class. Assigning the same instance again does
        /// nothing.
        /// </summary>
        public CoreContext Current
        {
            get { return current; }
            set
            {
                if (current != value)
                {
                    if (current != null)
                    {
                        current.PropertyChanged -= ContextPropertyChanged;
                        current.FileListReceived -= OnFileListReceived;
                        current.SMSDialogInfoReceived -= OnSMSDialogInfoReceived;
                        current.SMSMessagesReceived -= OnSMSMessagesReceived;
                        current.SMSNewMessageReceived -= OnSMSNewMessageReceived;
                        current.SMSContactReceived -= OnSMSContactReceived;
                        current.SMSDialogLoadedCompleted -= OnSMSDialogLoadedCompleted;
                        current.ErrorHappened -= OnErrorHappened;
                        current.SMSUpdateDialogByMessage -= OnSMSUpdateDialogByMessage;
                        current.SMSMessageAlreadyRead -= OnSMSMessageAlreadyRead;
                        current.SMSDeleteMessageByPhone -= OnSMSDeleteMessageByPhone;
                    }

                    current = value;
                    RaisePropertyChanged("HasUnreadMessage");
                    phoneItemInfoProvider.Context = value;
                    // Every new context, including null, starts with zero failed PIN checks, so
                    // the three-failure limit in ContextPropertyChanged counts per connection
                    // attempt.
                    checkPinCount = 0;
                    RaisePropertyChanged("Current");
                    

                    if (current != null)
                    {
                        current.PropertyChanged += ContextPropertyChanged;
                        current.FileListReceived += OnFileListReceived;
                        current.SMSDialogInfoReceived += OnSMSDialogInfoReceived;
                        current.SMSMessagesReceived += OnSMSMessagesReceived;
                        current.SMSNewMessageReceived += OnSMSNewMessageReceived;
                        current.SMSContactReceived += OnSMSContactReceived;
                        current.SMSDialogLoadedCompleted += OnSMSDialogLoadedCompleted;
                        current.ErrorHappened += OnErrorHappened;
                        current.SMSUpdateDialogByMessage += OnSMSUpdateDialogByMessage;
                        current.SMSMessageAlreadyRead += OnSMSMessageAlreadyRead;
                        current.SMSDeleteMessageByPhone += OnSMSDeleteMessageByPhone;
                    }
                }
            }
        }

        /// <summary>
        /// Setting a different non-null device starts a connection. Setting null only clears the
        /// field, as happens after Connected, Canceled or Rejected. Set ignores a repeat of the
        /// same device, so no second connection starts.
        /// </summary>
        public Device ConnectDevice
        {
            get { return connectDevice; }
            set
            {
                if (Set("ConnectDevice", ref connectDevice, value))
                {
                    if (value != null)
                    {
                        Connect(value);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so Current is assigned there and its change notification
        /// is raised off the UI thread. A prompt is then sent. If it is answered false while a
        /// context exists, the attempt is cancelled through sharable.CancelConnect.
        /// </summary>
        private void Connect(Device connectDevice)
        {
            ThreadPool.QueueUserWorkItem(o =>
                {
                    // The device arrives as the work item's state object. A state that is not a
                    // Device leaves everything unchanged.
                    Device device = o as Device;
                    if (device != null)
                    {
                        // Current is assigned before the PIN is set, so the setter has already
                        // moved the event subscriptions onto the new context when sharable.Connect
                        // starts.
                        Current = sharable.Initialize(device);
                        current.Password = secureManager.GeneratePIN();
                        sharable.Connect(current);

                        // open the dialog
                        NotificationMessageAction<bool> action =
                            new NotificationMessageAction<bool>(device, null, result =>
                            {
                                // not reaching, we should stop it
                                if (!result && current != null)
                                {
                                    sharable.CancelConnect(current);
                                }
                            });
                        // Delivered only to messenger recipients registered for Tokens.Connecting.
                        MessengerInstance.Send(action, Tokens.Connecting);
                    }
                }, connectDevice);
        }

        public CollectionViewSource Items { get; set; }
        public ObservableCollection<ItemInfoBase> Source { get; set; }

        public CollectionViewSource Dialogs { get; set; }
        public ObservableCollection<SMSDialog> DialogsSource { get; set; }
        public CollectionViewSource Messages { get; set; }
        public ObservableCollection<SMSMessage> MessagesSource { get; set; }
        public ObservableCollection<SMSContact> ContactsSource { get; set; }

        /// <summary>
        /// Sorting by Date in descending order and then taking the last element yields the message
        /// with the earliest Date, or null when no messages are loaded. For example, messages dated
        /// 10:00, 11:00 and 12:00 give the 10:00 one. GetMoreMessages asks for messages older than
        /// this one.
        /// </summary>
        public SMSMessage LastMessage
        {
            get { return MessagesSource.OrderByDescending(m => m.Date).LastOrDefault(); }
        }

        private bool isGettingMessages = false;

        /// <summary>
        /// Controls GetMoreMessages: while this is true, its CanExecute returns false. Raising
        /// CanExecuteChanged lets bound controls enable the command again once a reply clears the
        /// flag.
        /// </summary>
        public bool IsGettingMessages
        {
            get { return isGettingMessages; }
            set
            {
                if (Set(ref isGettingMessages, value))
                {
                    GetMoreMessages.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Kept in Configuration and saved through configuration.Save on every assignment. When it
        /// is true, DeleteDialog removes dialogs without a prompt.
        /// </summary>
        public bool IsNotPromptDialog
        {
            get { return configuration.IsNotPromptDialog; }
            set
            {
                configuration.IsNotPromptDialog = value;
                configuration.Save();
            }
        }

        /// <summary>
        /// Kept in Configuration and saved through configuration.Save on every assignment, in the
        /// same way as IsNotPromptDialog.
        /// </summary>
        public bool IsNotPromptExitDialog
        {
            get { return configuration.IsNotPromptExitDialog; }
            set
            {
                configuration.IsNotPromptExitDialog = value;
                configuration.Save();
            }
        }

        private bool hasMoreMessages;

        /// <summary>
        /// Becomes false once a message marked IsOldest is loaded. GetMoreMessage sends no request
        /// while it is false.
        /// </summary>
        public bool HasMoreMessages
        {
            get { return hasMoreMessages; }
            set { Set(ref hasMoreMessages, value); }
        }



        /// <summary>
        /// Selecting a dialog resets the message list to that dialog's latest message and marks the
        /// message read. It then requests earlier messages unless the latest one is also the
        /// oldest. A dialog with no latest message, such as a new draft, shows an empty list with
        /// HasMoreMessages false. Selecting the same dialog again does nothing, because Set returns
        /// false.
        /// </summary>
        public SMSDialog DisplayedDialog
        {
            get { return displayedDialog; }
            set
            {
                // Once any dialog has been shown, a later switch turns off automatic first-dialog
                // selection, so OnSMSDialogLoadedCompleted no longer moves the selection.
                if (displayedDialog != null)
                {
                    SMSNeedAutoSelectFirst = false;
                }

                if (Set(ref displayedDialog, value))
                {
                    if (value != null)
                    {
                        MessagesSource.Clear();
                        if (value.LatestMessage != null)
                        {
                            value.LatestMessage.ReadStatus = SMS_ReadStatus.AlreadyRead;
                            MessagesSource.Add(value.LatestMessage);
                            // Must be assigned before GetMoreMessage runs, because that method
                            // reads hasMoreMessages to decide whether to send a request.
                            HasMoreMessages = !value.LatestMessage.IsOldest;
                            GetMoreMessage(value.LatestMessage);
                            // The message just marked read may have been the last unread one, so
                            // the summary is recomputed.
                            RaisePropertyChanged("HasUnreadMessage");
                        }
                        else
                        {
                            HasMoreMessages = false;
                        }
                    }
                }
            }
        }

        public VirtualCollectionView BrowseView { get; set; }

        /// <summary>
        /// Kinds and Action hold the auto-sync settings being edited. LoadSyncSetting fills them
        /// from the stored entry for the target device, and SaveSyncSetting writes them back.
        /// </summary>
        public AutoSyncKindType Kinds
        {
            get { return kinds; }
            set { Set(ref kinds, value); }
        }

        public AutoSyncActionType Action
        {
            get { return action; }
            set { Set(ref action, value); }
        }

        private RelayCommand sync;

        /// <summary>
        /// Starts a manual auto-sync on the current context. With no context, the command does
        /// nothing.
        /// </summary>
        public RelayCommand Sync
        {
            get
            {
                return sync ?? (sync = new RelayCommand(
                    () =>
                    {
                        if (current != null)
                        {
                            sharable.StartAutoSync(current, Models.Metrics.SyncType.Manual);
                            ShowType = ShowContextType.ShowSync;
                        }
                    }));
            }
        }

        private RelayCommand saveSyncSetting;

        public RelayCommand SaveSyncSetting
        {
            get
            {
                return saveSyncSetting ?? (saveSyncSetting = new RelayCommand(
                    () =>
                    {
                        // Saves the settings under the target device's ID, so each device keeps
                        // its own entry. The kinds flags are reported to metrics as their integer
                        // value.
                        if (current != null)
                        {
                            // save thing
                            autoSyncCollection.AddOrUpdate(new AutoSyncProperty() { ID = current.TargetDevice.ID, Action = Action, Kinds = kinds });
                            ShowType = ShowContextType.ShowSaveSettings;
                            metricManager.ReportSyncSettings((int)kinds, Action.ToString());
                        }
                    }));
            }
        }

        private RelayCommand loadSyncSetting;

        public RelayCommand LoadSyncSetting
        {
            get
            {
                return loadSyncSetting ?? (loadSyncSetting = new RelayCommand(
                    () =>
                    {
                        if (current != null)
                        {
                            // A device with no stored entry keeps whatever Action and Kinds are
                            // already shown.
                            var syncSetting = autoSyncCollection.Get(current.TargetDevice.ID);
                            if (syncSetting != null)
                            {
                                Action = syncSetting.Action;
                                Kinds = syncSetting.Kinds;
                            }
                        }
                    }));
            }
        }

        private RelayCommand unpair;
        /// <summary>
        /// Everything depends on the prompt's answer. On true with a context, the sharable service
        /// unpairs it. On true with no context, the last trusted device is dropped, waiting for
        /// reconnection ends, all four discovery modes restart and Idle is broadcast. A false
        /// answer changes nothing.
        /// </summary>
        public RelayCommand Unpair
        {
            get
            {
                return unpair ?? (unpair = new RelayCommand(
                    () =>
                    {
                        NotificationMessageAction<bool> action = new NotificationMessageAction<bool>(DeviceType.Mobile, null, result =>
                        {
                            if (result)
                            {
                                if (current != null)
                                {
                                    sharable.Unpair(current);
                                }
                                else
                                {
                                    trustDeviceCollection.RemoveLastOne();
                                    IsWaitingForReconnection = false;
                                    discovery.StartPCListen();
                                    discovery.StartMobileListen();
                                    discovery.StartPCBroadcast();
                                    discovery.StartMobileBroadcast();
                                    MessengerInstance.Send<ContextState>(ContextState.Idle);
                                }
                            }
                        });
                        // Unpair and Disconnect send the same token. Their prompts differ only in
                        // the DeviceType they carry: Mobile here and Desktop in Disconnect.
                        MessengerInstance.Send(action, Tokens.Disconnected);
                    }));
            }
        }

        private RelayCommand disconnect;

        /// <summary>
        /// After a confirmed disconnect, mobile broadcast and listen always restart. If any trusted
        /// device is remembered, PC discovery stops and IsWaitingForReconnection becomes true.
        /// Otherwise PC broadcast and listen restart as well.
        /// </summary>
        public RelayCommand Disconnect
        {
            get
            {
                return disconnect ?? (disconnect = new RelayCommand(
                    () =>
                    {
                        // open the dialog
                        NotificationMessageAction<bool> action = new NotificationMessageAction<bool>(DeviceType.Desktop, null, result =>
                        {
                            if (result && current != null)
                            {
                                sharable.Disconnect(current);
                                discovery.StartMobileBroadcast();
                                discovery.StartMobileListen();

                                if (trustDeviceCollection.TrustDevices.Any())
                                {
                                    IsWaitingForReconnection = true;
                                    discovery.StopPCBroadcasting();
                                    discovery.StopPCListening();
                                }
                                else
                                {
                                    discovery.StartPCBroadcast();
                                    discovery.StartPCListen();
                                }
                            }
                        });
                        MessengerInstance.Send(action, Tokens.Disconnected);
                    }));
            }
        }

        private RelayCommand selectFiles;

        /// <summary>
        /// Opens a multi-select file picker that starts in the user's documents folder. Cancelling,
        /// or confirming with no files, sends nothing.
        /// </summary>
        public RelayCommand SelectFiles
        {
            get
            {
                return selectFiles ?? (selectFiles = new RelayCommand(
                    () =>
                    {
                        OpenFileDialog ofd = new OpenFileDialog();
                        ofd.RestoreDirectory = false;
                        ofd.Multiselect = true;
                        ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                        var dialogResult = ofd.ShowDialog();
                        if (dialogResult == true && ofd.FileNames?.Any() == true)
                        {
                            // send it
                            SendFiles(ofd.FileNames.ToList());
                        }
                    }));
            }
        }

        private RelayCommand<IEnumerable<string>> dropFile;

        public RelayCommand<IEnumerable<string>> DropFile
        {
            get
            {
                return dropFile ?? (dropFile = new RelayCommand<IEnumerable<string>>(
                    paths =>
                    {
                        SendFiles(paths);
                    }));
            }
        }

        private RelayCommand<ItemInfoBase> cancelItem;

        /// <summary>
        /// The cancel call runs on a thread-pool thread, so the command returns without waiting for
        /// the context. With no context, the call is skipped.
        /// </summary>
        public RelayCommand<ItemInfoBase> CancelItem
        {
            get
            {
                return cancelItem ?? (cancelItem = new RelayCommand<ItemInfoBase>(
                    (item) =>
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            current?.Cancel(item);
                        });
                    }));
            }
        }

        private RelayCommand<ItemInfoBase> openItem;

        /// <summary>
        /// Opens Explorer with the item selected, turning forward slashes into backslashes for the
        /// /select argument. For example, C:/Data/a.txt becomes /select,"C:\Data\a.txt". A null
        /// item is ignored, and any failure to start Explorer is swallowed.
        /// </summary>
        public RelayCommand<ItemInfoBase> OpenItem
        {
            get
            {
                return openItem ?? (openItem = new RelayCommand<ItemInfoBase>(
                    item =>
                    {
                        try
                        {
                            if (item == null)
                            {
                                return;
                            }

                            string args = string.Format("/select,\"{0}\"", item.FullName.Replace("/", "\\"));
                            Process.Start("explorer", args);
                        }
                        catch
                        {
                            // no action now need
                        }
                    }));
            }
        }

        private RelayCommand<IList> pullPhoneItem;

        /// <summary>
        /// Copies the selected phone items to this PC. The local drive is checked first; if it
        /// lacks room, the drive letter is reported and nothing is queued. Otherwise each item is
        /// reset to Pending with one shared SessionTime and placed at the top of the transfer list.
        /// The pull is then requested.
        /// </summary>
        public RelayCommand<IList> PullPhoneItem
        {
            get
            {
                return pullPhoneItem ?? (pullPhoneItem = new RelayCommand<IList>(
                    list =>
                    {
                        if (current != null && BrowseView != null)
                        {
                            if (!HaveEnoughSpace(list))
                            {
                                // Builds the message from the first character of the configured
                                // default directory. For example, D:\Downloads produces the
                                // local-disk label followed by D.
                                string firstDisk = ServiceLocator.Current.GetInstance<Configuration>().DefaultDir.Substring(0, 1).ToUpper();
                                firstDisk = Strings.Dialog.LocalDisk + " " + firstDisk;
                                MessengerInstance.Send(firstDisk, Tokens.NoEnoughFreeSpace);
                                return;
                            }

                            MessengerInstance.Send(NavigateMenuType.AllTransfers);
                            List<PhoneItemInfo> phoneItemInfoList = new List<PhoneItemInfo>();
                            DateTime now = DateTime.Now;
                            foreach (PhoneItemInfo phoneItem in list)
                            {
                                phoneItemInfoList.Add(phoneItem);
                                phoneItem.ItemInfo.SessionTime = now;
                                phoneItem.ItemInfo.State = ItemInfoState.Pending;
                                // An item copied before starts again from its first byte.
                                phoneItem.ItemInfo.TransferBytes = 0;
                                phoneItem.ItemInfo.Progress = 0;
                                Source.Insert(0, phoneItem.ItemInfo);
                            }

                            // Refresh re-applies grouping, so the new items appear under their
                            // session group straight away.
                            Items.View?.Refresh();
                            // The pull carries the browse view's file-type and relative-path
                            // filters along with the items.
                            current.Pull(phoneItemInfoList.Select((p) => p.ItemInfo), BrowseView.FileTypeFilter, BrowseView.RelativePathFilter);
                        }
                    }));
            }
        }

        private RelayCommand<PhoneItemInfo> enterFolder;

        /// <summary>
        /// Moves into a directory by appending its name to the relative path filter; at the root,
        /// the filter becomes just the name. For example, filter DCIM and folder Camera give
        /// DCIM\Camera. Items that are not directories leave the filter unchanged.
        /// </summary>
        public RelayCommand<PhoneItemInfo> EnterFolder
        {
            get
            {
                return enterFolder ?? (enterFolder = new RelayCommand<PhoneItemInfo>(phoneItem =>
                {
                    if (phoneItem != null)
                    {
                        if (phoneItem.ItemInfo?.Type == ItemInfoType.Directory)
                        {
                            BrowseView.RelativePathFilter = BrowseView.RelativePathFilter == null ? phoneItem.ItemInfo.Name : Path.Combine(BrowseView.RelativePathFilter, phoneItem.ItemInfo.Name);
                        }
                    }
                }));
            }
        }

        private RelayCommand moveUp;

        /// <summary>
        /// Moves one level up by cutting the filter at its last directory separator, so DCIM\Camera
        /// becomes DCIM. A filter with no separator, such as DCIM, becomes null, which is the root.
        /// </summary>
        public RelayCommand MoveUp
        {
            get
            {
                return moveUp ?? (moveUp = new RelayCommand(() =>
                    {
                        if (BrowseView.RelativePathFilter?.Contains(Path.DirectorySeparatorChar) == true)
                        {
                            BrowseView.RelativePathFilter = BrowseView.RelativePathFilter.Substring(0, BrowseView.RelativePathFilter.LastIndexOf(Path.DirectorySeparatorChar));
                        }
                        else
                        {
                            BrowseView.RelativePathFilter = null;
                        }
                    }));
            }
        }

        private RelayCommand<SMSDialog> deleteDialog;

        /// <summary>
        /// Removal only touches DialogsSource. With the no-prompt setting on, the dialog is removed
        /// at once; otherwise removal waits for a true answer to the prompt.
        /// </summary>
        public RelayCommand<SMSDialog> DeleteDialog
        {
            get
            {
                return deleteDialog ?? (deleteDialog = new RelayCommand<SMSDialog>(
                    dialog =>
                    {
                        // open the dialog
                        NotificationMessageAction<bool> action =
                            new NotificationMessageAction<bool>(dialog, null, result =>
                            {
                                if (result)
                                {
                                    if (dialog != null)
                                    {
                                        DialogsSource.Remove(dialog);
                                    }
                                }
                            });
                        if (!configuration.IsNotPromptDialog)
                        {
                            MessengerInstance.Send(action, Tokens.DeleteSMSMessage);
                        }
                        else
                        {
                            DialogsSource.Remove(dialog);
                        }
                    }));
            }
        }

        private RelayCommand getMoreMessages;

        /// <summary>
        /// Requests messages older than the earliest loaded one. The command is disabled while a
        /// request is outstanding.
        /// </summary>
        public RelayCommand GetMoreMessages
        {
            get
            {
                return getMoreMessages ?? (getMoreMessages = new RelayCommand(
                    () =>
                    {
                        GetMoreMessage(LastMessage);
                    },
                    () =>
                    {
                        return !isGettingMessages;
                    }));
            }
        }

        private RelayCommand createMessage;

        /// <summary>
        /// Adds an empty draft dialog and selects it. Turning off automatic first selection stops a
        /// finishing dialog load from moving the selection away from the draft.
        /// </summary>
        public RelayCommand CreateMessage
        {
            get
            {
                return createMessage ?? (createMessage = new RelayCommand(
                    () =>
                    {
                        SMSNeedAutoSelectFirst = false;
                        SMSDialog dialog = new SMSDialog();
                        DialogsSource.Add(dialog);
                        Dialogs.View?.MoveCurrentTo(dialog);
                    }));
            }
        }

        private RelayCommand switchToFirstDialog;

        /// <summary>
        /// Acts only when the SMS page was opened from a notification, and clears that flag so it
        /// acts once. If dialogs have finished loading, it selects the position equal to the number
        /// of dialogs with no latest message; for example, one open draft gives position 1.
        /// Otherwise the selection is left to OnSMSDialogLoadedCompleted through
        /// SMSNeedAutoSelectFirst.
        /// </summary>
        public RelayCommand SwitchToFirstDialog
        {
            get
            {
                return switchToFirstDialog ?? (switchToFirstDialog = new RelayCommand(
                    () =>
                    {
                        if (SMSOpenByNotification)
                        {
                            SMSOpenByNotification = false;
                            if (Current?.SMSBatchLoadDialogsCompleted ?? false)
                            {
                                int position = DialogsSource.Count(m => m.LatestMessage == null);
                                Dialogs.View?.MoveCurrentToPosition(position);
                            }
                            else
                            {
                                SMSNeedAutoSelectFirst = true;
                            }
                        }
                    }));
            }
        }


        private RelayCommand sendMessage;

        /// <summary>
        /// Builds a pending message for the dialog's contact and hands it to the context. The
        /// message is shown at once as the dialog's latest message, and the draft text is cleared.
        /// A dialog without earlier messages gets DialogueID 0 and IsOldest true. CanExecute
        /// requires both draft text and a contact.
        /// </summary>
        public RelayCommand SendMessage
        {
            get
            {
                return sendMessage ?? (sendMessage = new RelayCommand(
                    () =>
                    {
                        SMSMessage message = new SMSMessage()
                        {
                            ToContact = displayedDialog.Contact,
                            Body = displayedDialog.UnsentMesage,
                            Date = DateTime.Now,
                            Status = SMS_Status.Pending,
                            ReadStatus = SMS_ReadStatus.AlreadyRead,
                            DialogueID = displayedDialog.LatestMessage == null ? 0 : displayedDialog.LatestMessage.DialogueID,
                            IsOldest = displayedDialog.LatestMessage == null
                        };

                        current.SendNewMessage(message);

                        displayedDialog.LatestMessage = message;
                        displayedDialog.UnsentMesage = null;

                        MessagesSource.Add(message);
                        Messages.View?.MoveCurrentTo(message);
                        // Refreshing re-applies the dialog sort after the latest message has
                        // changed.
                        Dialogs.View?.Refresh();

                        // Sent straight after the message is handed to the context, before any
                        // delivery result is known.
                        MessengerInstance.Send<string>("successed", Tokens.SendSMSFinished);
                    },
                    () =>
                    {
                        return !string.IsNullOrEmpty(displayedDialog?.UnsentMesage) && displayedDialog?.Contact != null;
                    }));
            }
        }

        /// <summary>
        /// When true, messages arriving for the shown dialog are marked read before they are
        /// appended. It changes only through SetIsNeedHandleMessage.
        /// </summary>
        private bool isNeedHandleMessage = false;
        private RelayCommand<bool> setIsNeedHandleMessage;

        public RelayCommand<bool> SetIsNeedHandleMessage
        {
            get
            {
                return setIsNeedHandleMessage ?? (setIsNeedHandleMessage = new RelayCommand<bool>(
                    isNeed =>
                    {
                        isNeedHandleMessage = isNeed;
                    }));
            }
        }

        private RelayCommand<SMSContact> selectedContact;

        /// <summary>
        /// Points the displayed dialog at a contact. A matching dialog is looked for first by the
        /// same contact instance, then by an exact phone-number match parsed with the target
        /// device's region. With no match, the shown dialog takes the contact. With a match, the
        /// draft text moves to that dialog, the shown dialog is removed and the match is selected.
        /// </summary>
        public RelayCommand<SMSContact> SelectedContact
        {
            get
            {
                return selectedContact ?? (selectedContact = new RelayCommand<SMSContact>(
                    contact =>
                    {
                        if (displayedDialog == null)
                        {
                            return;
                        }
                        // the the dialog from exist
                        SMSDialog sender = DialogsSource.FirstOrDefault(d => d.Contact == contact);
                        if (sender == null) // cannot find the match sender
                        {
                            try
                            {
                                if(!string.IsNullOrEmpty(contact.PhoneNumber) && PhoneNumberUtil.IsViablePhoneNumber(contact.PhoneNumber)
                                    )
                                {
                                    PhoneNumberUtil instance = PhoneNumberUtil.GetInstance();

                                    PhoneNumber contactNumber = instance.Parse(contact.PhoneNumber, current.TargetDevice.Region);
                                    // Each dialog Id is parsed in the same way. An Id that fails
                                    // to parse is skipped, so one bad Id does not stop the search.
                                    sender = DialogsSource.FirstOrDefault(d => {
                                        try
                                        {
                                            return !string.IsNullOrEmpty(d.Id) && PhoneNumberUtil.IsViablePhoneNumber(d.Id) && instance.IsNumberMatch(instance.Parse(d.Id, current.TargetDevice.Region), contactNumber) == PhoneNumberUtil.MatchType.EXACT_MATCH;
                                        }
                                        catch
                                        {
                                            return false;
                                        }
                                    });
                                }
                               
                            }
                            catch
                            {
                                // none
                            }
                        }
                        if (sender == null)
                        {
                            displayedDialog.Contact = contact;
                        }
                        else
                        {
                            // The draft text is carried over only when it is non-empty, so an
                            // existing draft on the matching dialog is not overwritten with
                            // nothing.
                            if (!string.IsNullOrEmpty(displayedDialog.UnsentMesage))
                            {
                                sender.UnsentMesage = displayedDialog.UnsentMesage;
                            }
                            DialogsSource.Remove(displayedDialog);
                            Dialogs?.View?.MoveCurrentTo(sender);
                        }
                    }));
            }
        }

        /// <summary>
        /// Builds one transfer item per path. An existing file becomes a FileItem and anything else
        /// becomes a DirectoryItem. Existing items get their actual length and an empty relative
        /// path, with no parent or root, so each one stands at the top of the transfer. All items
        /// share one SessionTime and start as Pending.
        /// </summary>
        private void SendFiles(IEnumerable<string> paths)
        {
            DateTime now = DateTime.Now;
            List<ItemInfoBase> files = new List<ItemInfoBase>();
            foreach (string path in paths)
            {
                ItemInfoBase item = new FileItem(new FileInfo(path), null);
                if (item.Exists)
                {
                    item.Length = item.ActualLength;
                    item.Parent = null;
                    item.Root = null;
                    item.RelativePath = string.Empty;
                }
                else
                {
                    item = new DirectoryItem(path);
                    if (item.Exists)
                    {
                        item.Length = item.ActualLength;
                        item.Parent = null;
                        item.Root = null;
                        item.RelativePath = string.Empty;
                    }
                }

                item.Remote = current.TargetDevice;
                item.Local = current.LocalDevice;
                item.SessionTime = now;
                item.State = ItemInfoState.Pending;
                files.Add(item);
            }

            // Only mobile targets are checked, against their reported free memory. The batch is
            // refused when its total length reaches that amount; for example, 500 bytes of files
            // against 500 bytes available is refused.
            if (current.TargetDevice.Type == DeviceType.Mobile)
            {
                long filesLength = files.Sum(f => f.Length);
                if (filesLength >= current.TargetDevice.MemoryAvailableSize)
                {
                    MessengerInstance.Send(current.TargetDevice.UserName, Tokens.NoEnoughFreeSpace);
                    return;
                }
            }


            // Queued only after the space check, so a refused send leaves the transfer list as it was.
            files.ForEach(f => Source.Insert(0, f));
            // Each file was inserted at index 0, so the last path of the batch appears first.
            Items.View?.Refresh(); // must here
            current.Send(files);
        }

        /// <summary>
        /// Asks the context for messages older than the given one and marks a fetch as running;
        /// OnSMSMessagesReceived clears the flag. Nothing happens while HasMoreMessages is false.
        /// </summary>
        private void GetMoreMessage(SMSMessage message)
        {
            if (hasMoreMessages)
            {
                IsGettingMessages = true;
                Current?.PullSMSMessgeBefore(message);
            }
        }

        /// <summary>
        /// Accepts an incoming request only when no context is current or the request comes from
        /// the current context's device ID; any other peer is rejected. A desktop peer becomes
        /// current and the user is asked, with rejection and clearing on a false answer. A mobile
        /// peer is accepted without a prompt, and its version is compared with the local one.
        /// </summary>
        private void Sharable_PeerRequested(CoreContext context)
        {
            if (current == null || current.TargetDevice?.ID == context.TargetDevice?.ID)
            {
                Current = context;

                if (current?.TargetDevice?.Type == DeviceType.Desktop)
                {
                    NotificationMessageAction<bool> action = new NotificationMessageAction<bool>(
                        connectDevice,
                        current?.TargetDevice?.UserName,
                        result =>
                        {
                            if (!result && current != null)
                            {
                                sharable.Reject(current);
                                Current = null;
                            }
                        });
                    MessengerInstance.Send(action, Tokens.ConnectingRequest);
                }
                else if (current?.TargetDevice?.Type == DeviceType.Mobile)
                {
                    sharable.Accept(current);

                    try
                    {
                        // Only the three components produced by ToString(3) are compared. For
                        // example, local 2.1.0 against remote 2.2.0 sends true, because the phone
                        // is newer. Any exception while building the versions sends false.
                        Version localVersion = new Version(current?.LocalDevice.AppVersion.ToString(3));
                        Version remoteVersion = new Version(current?.TargetDevice.AppVersion.ToString(3));
                        if (!localVersion.Equals(remoteVersion))
                        {
                            MessengerInstance.Send(remoteVersion > localVersion, Tokens.DifferentVersionAccepted);
                        }
                    }
                    catch
                    {
                        // something funny version
                        MessengerInstance.Send(false, Tokens.DifferentVersionAccepted);
                    }
                }
            }
            else
            {
                sharable.Reject(context);
            }
        }

        /// <summary>
        /// Compares the free space on the drive named by the first letter of the configured default
        /// directory with the summed lengths of the items. The name is built as that letter plus :\
        /// so it matches DriveInfo.Name; for example, d:\Transfers gives D:\. The result is true
        /// only when free space is strictly larger. An unmatched drive leaves the space at 0, and
        /// any exception is logged and also gives false.
        /// </summary>
        private bool HaveEnoughSpace(IList list)
        {
            try
            {
                string firstDisk = ServiceLocator.Current.GetInstance<Configuration>().DefaultDir.Substring(0, 1).ToUpper();
                long diskSpace = 0;
                firstDisk += @":\";
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    if (drive.Name.Equals(firstDisk))
                    {
                        diskSpace = drive.TotalFreeSpace;
                        break;
                    }
                }

                long totalDataLength = 0;
                foreach (PhoneItemInfo info in list)
                {
                    totalDataLength += info.ItemInfo.Length;
                }

                if (diskSpace > totalDataLength)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Error, ex.Message);
            }

            return false;
        }

        private void OnFileListReceived(CoreContext context, List<ItemInfoBase> items)
        {
            // Each item is inserted at index 0 on the UI thread, so the last item of the list ends
            // up first.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                items.ForEach(item =>
                {
                    Source.Insert(0, item);
                });

                Items.View?.Refresh();
            });
        }

        /// <summary>
        /// MMS bodies are replaced before dispatch to the UI thread. Each message is then merged
        /// into the dialog list by HandlerSMSMessage.
        /// </summary>
        private void OnSMSDialogInfoReceived(CoreContext context, List<SMSMessage> messages)
        {
            foreach (SMSMessage message in messages)
            {
                if (message.Protocol == SMS_Protocol.MMS_PROTO)
                {
                    message.Body = "(MMS message, view on your phone)";
                }
            }

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                messages.ForEach(HandlerSMSMessage);
            });
        }

        private void OnSMSMessagesReceived(CoreContext context, List<SMSMessage> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                // An empty or dropped reply still ends the fetch, so GetMoreMessages runs again.
                DispatcherHelper.CheckBeginInvokeOnUI(() => IsGettingMessages = false);
                return;
            }

            // Only the first message's contact is checked. A batch whose first contact does not
            // match the shown dialog's Id, or one that arrives while no dialog is shown, is
            // dropped and the fetch flag is cleared.
            if (DisplayedDialog != null && DisplayedDialog.Id != null && messages[0].Contact != null)
            {
                if (!IsNumberMatch(DisplayedDialog.Id, messages[0].Contact.PhoneNumber))
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() => IsGettingMessages = false);
                    return;
                }
            }
            else
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => IsGettingMessages = false);
                return;
            }

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // The earliest message is captured before the older batch is added, and the
                // selection returns to it afterwards. The message that was first in view before
                // the fetch stays selected.
                SMSMessage lastMessage = LastMessage;
                messages.ForEach(message =>
                {
                    if (message.Protocol == SMS_Protocol.MMS_PROTO)
                    {
                        message.Body = "(MMS message, view on your phone)";
                    }
                    MessagesSource.Add(message);
                    // A message flagged IsOldest ends paging for this dialog.
                    if (message.IsOldest)
                    {
                        HasMoreMessages = false;
                    }
                });
                IsGettingMessages = false;
                Messages.View?.MoveCurrentTo(lastMessage);
            });
        }

        /// <summary>
        /// Runs when dialog loading ends. A pending first-dialog selection is applied first; then
        /// the dialog list re-sorts and the shown dialog's messages are reloaded from its latest
        /// message.
        /// </summary>
        private void OnSMSDialogLoadedCompleted(CoreContext context)
        {
            if (SMSNeedAutoSelectFirst)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    Dialogs.View?.MoveCurrentToFirst();
                });
            }

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Dialogs.View?.Refresh();
                RefreshMessageForDisplayDialog();
            });
        }

        /// <summary>
        /// Merges a new message, re-sorts the dialog list, and selects the message if it was
        /// appended to the shown conversation. Only inbox messages trigger a notification.
        /// </summary>
        private void OnSMSNewMessageReceived(CoreContext context, SMSMessage message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (message.Protocol == SMS_Protocol.MMS_PROTO)
                {
                    message.Body = "(MMS message, view on your phone)";
                }

                HandlerSMSMessage(message);
                Dialogs.View?.Refresh();

                if (MessagesSource.Contains(message))
                {
                    Messages?.View?.MoveCurrentTo(message);
                }

                // show notification when
                if (message.Type == SMS_Type.Inbox)
                {
                    // A toast appears when the main window is not active. The window also flashes
                    // if it is still shown in the taskbar.
                    Window mainWindow = Application.Current.MainWindow;
                    // the application is not displayed
                    if (!mainWindow.IsActive)
                    {
                        ShowNotification(message);
                    }

                    // the application is not actived, flash it

                    if (!mainWindow.IsActive && mainWindow.ShowInTaskbar) // if not activated and not in minimized state
                    {
                        WindowFlash windowFlash = new WindowFlash(mainWindow);
                        windowFlash.Flash();
                    }
                }
            });
        }

        /// <summary>
        /// The toast carries the dialogue ID as a string and a body chosen by protocol. Its read
        /// button restores and activates the main window. On the SMS page, it selects a dialog now
        /// or when loading completes. On any other page, it sets SMSOpenByNotification, which
        /// SwitchToFirstDialog consumes, and navigates to the SMS page.
        /// </summary>
        private void ShowNotification(SMSMessage msg)
        {
            Foundation.Notification.SmsToastInfo info = new Foundation.Notification.SmsToastInfo(
                Midanix.Plus.Resources.Strings.Common.AppTitle,
                msg.DialogueID.ToString(),
                msg.Protocol == SMS_Protocol.SMS_PROTO
                    ? string.Format(Midanix.Plus.Resources.Strings.SMS.NotificationBody, msg.Contact.DislpayName)
                    : string.Format("You have recevied a MMS from {0} , please see it on your phone.", msg.Contact.DislpayName),
                Midanix.Plus.Resources.Strings.SMS.NotificationLaunchArg, () =>
                {
                    //do nothing
                },
                Midanix.Plus.Resources.Strings.SMS.NotificationReadButtonText, Midanix.Plus.Resources.Strings.SMS.NotificationReadArg, () =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        Window mainWindow = Application.Current.MainWindow;
                        if (mainWindow != null)
                        {
                            mainWindow.Show();
                            mainWindow.ShowInTaskbar = true;
                            mainWindow.WindowState = WindowState.Normal;
                            mainWindow.Activate();
                        }
                        if (ServiceLocator.Current.GetInstance<NavigationViewModel>().NavigateMenu == NavigateMenuType.SMS)
                        {
                            if (Current?.SMSBatchLoadDialogsCompleted ?? false)
                            {
                                int position = DialogsSource.Count(m => m.LatestMessage == null);
                                Dialogs.View?.MoveCurrentToPosition(position);
                            }
                            else
                            {
                                SMSNeedAutoSelectFirst = true;
                            }
                        }
                        else
                        {
                            SMSOpenByNotification = true;
                            ServiceLocator.Current.GetInstance<NavigationViewModel>().SwitchToSMSPage();
                        }
                    });
                }, Midanix.Plus.Resources.Strings.SMS.NotificationLaterButtonText);

            notificationManager.ShowSms(info);
        }

        /// <summary>
        /// Two numbers match when both are viable and libphonenumber reports EXACT_MATCH after
        /// parsing each with the target device's region. A parse failure, or a number that is not
        /// viable, falls back to ordinal string equality. A null number never matches.
        /// </summary>
        bool IsNumberMatch(string number1, string number2)
        {
            if (number1 == null || number2 == null)
            {
                return false;
            }

            bool matched;
            if (PhoneNumberUtil.IsViablePhoneNumber(number1)
                && PhoneNumberUtil.IsViablePhoneNumber(number2))
            {
                PhoneNumberUtil instance = PhoneNumberUtil.GetInstance();
                try
                {
                    matched = (instance.IsNumberMatch(instance.Parse(number1, current.TargetDevice.Region), instance.Parse(number2, current.TargetDevice.Region)) == PhoneNumberUtil.MatchType.EXACT_MATCH);
                }
                catch (NumberParseException)
                {
                    matched = number1.Equals(number2);
                }
            }
            else
            {
                return number1.Equals(number2);
            }

            return matched;
        }

        /// <summary>
        /// Finds the dialog whose Id matches the number of the message's contact. With no such
        /// dialog, a new one is built from the message. Otherwise the message becomes that dialog's
        /// latest. If that dialog is the shown one, the message is also appended, after being
        /// marked read when isNeedHandleMessage is set.
        /// </summary>
        private void HandlerSMSMessage(SMSMessage message)
        {
            // try to insert or add the message in to the dialog store
            SMSDialog dialog = DialogsSource.FirstOrDefault(d => d.Id != null && message.Contact != null && IsNumberMatch(d.Id, message.Contact.PhoneNumber));
            if (dialog == null)
            {
                DialogsSource.Add(new SMSDialog(message));
                return;
            }
            else
            {
                dialog.LatestMessage = message;
                // Dialogs are compared by Id, not by reference.
                if (displayedDialog?.Id == dialog.Id)
                {
                    if (isNeedHandleMessage)
                    {
                        message.ReadStatus = SMS_ReadStatus.AlreadyRead;
                    }
                    MessagesSource.Add(message);
                }
            }

            RaisePropertyChanged("HasUnreadMessage");
        }

        private void OnSMSContactReceived(CoreContext context, List<SMSContact> contacts)
        {
            // Each contact goes through HandlerSMSContact on the UI thread, because ContactsSource
            // is an observable collection.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                contacts.ForEach(HandlerSMSContact);
            });
        }

        private void OnSMSMessageAlreadyRead(CoreContext context, SMSMessage message)
        {
            // IDs of zero or less are ignored.
            if (message == null || message.ID <= 0)
            {
                return;
            }

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Only a dialog whose latest message has this ID and is still unread is changed.
                var dialog = DialogsSource.FirstOrDefault(d => d.LatestMessage != null && d.LatestMessage.ID == message.ID && d.LatestMessage.ReadStatus == SMS_ReadStatus.Unread);
                if (dialog != null)
                {
                    dialog.LatestMessage.ReadStatus = SMS_ReadStatus.AlreadyRead; // update the status of message
                    RaisePropertyChanged("HasUnreadMessage");
                }
            });
        }

        private void OnSMSDeleteMessageByPhone(CoreContext context, int messageID)
        {
            // A message deleted on the phone leaves the shown conversation.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Messages are matched by ID. An ID that is not in the shown conversation changes
                // nothing.
                var message = MessagesSource.FirstOrDefault(m => m.ID == messageID);
                if (message != null)
                {
                    MessagesSource.Remove(message);
                }
            });
        }

        /// <summary>
        /// Contacts are deduplicated by exact phone-number string. An entry that already exists is
        /// kept as it is, not updated.
        /// </summary>
        private void HandlerSMSContact(SMSContact newContact)
        {
            // try to insert or add the contact in to the contact store
            SMSContact contact = ContactsSource.FirstOrDefault(c => c.PhoneNumber.Equals(newContact.PhoneNumber));
            if (contact == null)
            {
                ContactsSource.Add(newContact);
            }
        }

        private bool isWaitingForReconnection = false;
        /// <summary>
        /// Set after a confirmed Disconnect while trusted devices are remembered, and after a
        /// mobile peer's context reaches Disconnected or Failed. Cleared on Connected, on Idle, and
        /// by Unpair when no context exists.
        /// </summary>
        public bool IsWaitingForReconnection
        {
            get { return isWaitingForReconnection; }
            set
            {
                if (Set(ref isWaitingForReconnection, value))
                {
                    RaisePropertyChanged("IsWaitingForReconnection");
                }
            }
        }

        /// <summary>
        /// Rebuilds the shown conversation from the dialog's latest message and requests older
        /// ones. A dialog without a latest message keeps its current list.
        /// </summary>
        private void RefreshMessageForDisplayDialog()
        {
            // refresh the contact and message in displayed dialog
            SMSDialog dialog = DisplayedDialog;
            if (dialog == null)
            {
                return;
            }

            if (dialog.LatestMessage != null)
            {
                MessagesSource.Clear();
                MessagesSource.Add(dialog.LatestMessage);
                HasMoreMessages = !dialog.LatestMessage.IsOldest;
                GetMoreMessage(dialog.LatestMessage);
            }
        }

        /// <summary>
        /// Broadcasts the context's state, then drops the current context and the pending device.
        /// The SMS collections are emptied on the UI thread, while the transfer list in Source is
        /// kept.
        /// </summary>
        private void ResetContext(CoreContext context)
        {
            MessengerInstance.Send(context.State);

            Current = null;
            ConnectDevice = null;

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                DialogsSource.Clear();
                MessagesSource.Clear();
                ContactsSource.Clear();
            });
        }

        private int checkPinCount;

        /// <summary>
        /// Reacts only to State changes of the current context. Events from a context that has
        /// since been replaced are ignored.
        /// </summary>
        private void ContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            CoreContext context = sender as CoreContext;
            if (context == null || context != current)
            {
                return;
            }

            if (e.PropertyName != "State")
            {
                return;
            }

            switch (context.State)
            {
                case ContextState.SecuredVerifyFailed:
                    // Only the side that started the connection counts failed PIN checks. Counts
                    // of 1 and 2 keep the attempt open; the third failure cancels it and clears
                    // the context and device.
                    if (context.IsConnectionInitiator)
                    {
                        checkPinCount++;
                        if (checkPinCount >= 3)
                        {
                            sharable.CancelConnect(current);
                            Current = null;
                            ConnectDevice = null;
                            MessengerInstance.Send<string>(null, Tokens.CancelConnect);
                        }
                    }
                    break;

                // Only the receiving side is told that the request was cancelled. Both sides clear
                // the context.
                case ContextState.Canceled:
                    // show a notify to notify that it was canceled
                    if (!context.IsConnectionInitiator)
                    {
                        MessengerInstance.Send<string>(null, Tokens.CancelConnectRequest);
                    }

                    Current = null;
                    ConnectDevice = null;
                    break;
                case ContextState.Rejected:
                    // The initiator is shown the rejection. Whatever the answer, the context is
                    // cleared afterwards on a thread-pool thread.
                    if (context.IsConnectionInitiator)
                    {
                        NotificationMessageAction<bool> action = new NotificationMessageAction<bool>(context, context.TargetDevice?.UserName, result =>
                        {
                            ThreadPool.QueueUserWorkItem(status =>
                            {
                                Current = null;
                                ConnectDevice = null;
                            });
                        });
                        MessengerInstance.Send(action, Tokens.Rejected);
                    }
                    break;
                // Once connected, both broadcasts stop and auto-sync is enabled. The phone browser
                // is reset on the UI thread.
                case ContextState.Connected:
                    ConnectDevice = null; // reset device (it will open the dialog)
                    IsWaitingForReconnection = false;
                    MessengerInstance.Send<ContextState>(ContextState.Connected);
                    discovery.StopPCBroadcasting();
                    discovery.StopMobileBroadcasting();
                    sharable.EnableAutoSync(current);

                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        BrowseView.Reset();
                    });

                    break;
                // A mobile peer that drops stays Current while this side broadcasts to phones
                // again and stops PC listening. Any other peer resets the context and restarts
                // both broadcasts.
                case ContextState.Disconnected:
                case ContextState.Failed:

                    // when current device is Mobile after disconnection , should start Mobile broadcasting
                    if (context.TargetDevice?.Type == DeviceType.Mobile)
                    {
                        IsWaitingForReconnection = true;
                        discovery.StartMobileBroadcast();

                        // no longer accept any other connection request
                        discovery.StopPCListening();
                    }
                    else
                    {
                        ResetContext(context);

                        discovery.StartPCBroadcast();
                        discovery.StartMobileBroadcast();
                    }
                    break;
                // Idle is a full reset: waiting ends, the context is cleared and all four
                // discovery modes restart.
                case ContextState.Idle:
                    IsWaitingForReconnection = false;
                    ResetContext(context);

                    discovery.StartPCListen();
                    discovery.StartMobileListen();
                    discovery.StartPCBroadcast();
                    discovery.StartMobileBroadcast();
                    break;
            }
        }

        /// <summary>
        /// Only permission errors are passed on, carrying their cause. Other error types are
        /// ignored here.
        /// </summary>
        private void OnErrorHappened(Models.Protocol.ErrorType type, string cause, string message)
        {
            if (type == Models.Protocol.ErrorType.PermissionDenied)
            {
                MessengerInstance.Send(cause, Tokens.PermissionDenied);
            }
        }

        private void OnSMSUpdateDialogByMessage(CoreContext context, SMSMessage message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Ids are compared with the contact's number by plain string equality, not through
                // IsNumberMatch. UpdatedDate changes only when the message is still that dialog's
                // latest.
                SMSDialog dialog = DialogsSource.FirstOrDefault(d => d.Id != null && d.Id.Equals(message.Contact?.PhoneNumber));
                if (dialog != null && dialog.LatestMessage == message)
                {
                    dialog.UpdatedDate = message.Date;
                }
            });
        }

        /// <summary>
        /// Set when a dialog selection was asked for before dialogs finished loading, and applied
        /// by OnSMSDialogLoadedCompleted. Switching dialogs or creating one clears it.
        /// </summary>
        private bool SMSNeedAutoSelectFirst = false;
        /// <summary>
        /// Set when a notification opened the SMS page. SwitchToFirstDialog reads it and clears it.
        /// </summary>
        bool SMSOpenByNotification = false;

        /// <summary>
        /// The context is detached before the disconnect, so state changes raised while
        /// disconnecting no longer reach this class.
        /// </summary>
        public override void Cleanup()
        {
            CoreContext context = Current;
            Current = null;
            if (context != null)
            {
                sharable.Disconnect(context);
            }
        }

        /// <summary>
        /// Looks only at each dialog's latest message, so a dialog counts as unread exactly when
        /// its latest message is unread.
        /// </summary>
        public bool HasUnreadMessage
        {
            get
            {
                return DialogsSource.Any(d => d.LatestMessage != null && d.LatestMessage.ReadStatus == SMS_ReadStatus.Unread);
            }
        }

        private Models.Metrics.MetricManager metricManager;
        private SecureManager secureManager;
        // the following properties relate to the sync feature
        private AutoSyncKindType kinds;

        private AutoSyncActionType action;

        /// <summary>
        /// Holds the trusted devices. Whether any exist decides if Disconnect waits for a
        /// reconnection, and Unpair removes the last one when no context exists.
        /// </summary>
        private ITrustDeviceCollection trustDeviceCollection;
        /// <summary>
        /// Feeds BrowseView. Its Context follows Current.
        /// </summary>
        private PhoneItemInfoProvider phoneItemInfoProvider;
    }
}
