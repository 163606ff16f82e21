/*
 * Handles incoming file-data messages for one connection context. Each chunk is written to a
 * temporary file, per-file and per-folder progress is tracked, and completion or errors are
 * reported back over the socket. FileDataHandler is the entry point: it looks up the item by file
 * ID, gets or opens a write stream through OpenWrite, appends the chunk, and once the byte counts
 * match it renames the temporary file and sends a completion message. In a folder transfer, chunks
 * arrive for individual children; these are kept in a dictionary and created the first time they
 * are seen. ManagerItemState closes streams on terminal states and cascades states, and
 * TransferRateHelper tracking is started when a write opens and stopped when it closes.
 */
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Models.Setting;
using CommonServiceLocator;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Midanix.Plus.Util;

namespace Midanix.Plus.Models.Core
{
    class ReceiveFilesManager
    {
        /// <summary>
        /// This suffix is appended to every file while it is being received. Rename strips it once
        /// all bytes have arrived, so partially written files can be told apart on disk.
        /// </summary>
        public const string suffixal = ".midanixtmp";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private CoreContext context;

        /// <summary>
        /// Holds the children of incoming folder transfers, keyed by folder file ID, relative path
        /// and file name. Later chunks of the same child therefore find the same FileItem and reuse
        /// its open write stream.
        /// </summary>
        private Dictionary<string, FileItem> _DictionaryChildren = new Dictionary<string, FileItem>();

        private LocalDevice LocalDevice = ServiceLocator.Current.GetInstance<LocalDevice>();

        private Configuration _Configuration = ServiceLocator.Current.GetInstance<Configuration>();

        internal ReceiveFilesManager(CoreContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Copies the other manager's child entries into this one, replacing any entry with an
        /// equal key. The FileItem objects themselves are shared between the two managers, not
        /// duplicated.
        /// </summary>
        internal void MergeFromOther(ReceiveFilesManager rm)
        {
            foreach (var item in rm._DictionaryChildren)
            {
                _DictionaryChildren[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// Marks the item as cancelled first, so that ManagerItemState closes a file's stream or
        /// cancels a folder's transferring children.
        /// </summary>
        internal void Cancel(ItemInfoBase item)
        {
            item.State = ItemInfoState.Cancel;
            ManagerItemState(item);

            // Children created by FileDataHandler are tracked in the dictionary. So the first
            // transferring child whose Root matches this folder is looked up there, and its stream
            // is closed.
            if (item.Type == ItemInfoType.Directory)
            {
                var file = _DictionaryChildren.Values.FirstOrDefault(o => { return o.State == ItemInfoState.Transfering && o.Root.FileId == item.FileId; });
                if (file != null)
                {
                    file.State = ItemInfoState.Cancel;
                    CloseWrite(file);
                }
            }
        }

        internal void FileDataHandler(DataMessage message)
        {
            // A message for another context throws. Unknown file IDs and items that are neither
            // pending nor transferring are ignored silently, so chunks that arrive after a cancel
            // or completion are dropped.
            if (context == null || message == null || message.ID != context.ContextID)
            {
                throw new ArgumentException();
            }

            // The cast assumes that every message routed here is a FileDataMessage. Because it
            // sits before the try block, any other type propagates to the caller instead of being
            // reported as a transfer error.
            var m = (FileDataMessage)message;
            var item = context.GetReceiveItems(m.FileID);
            if (item == null)
            {
                return;
            }

            if (item.State != ItemInfoState.Pending && item.State != ItemInfoState.Transfering)
            {
                return;
            }

            FileItem f = null;

            try
            {
                if (item.Type == ItemInfoType.File)
                {
                    f = item as FileItem;
                    if (f != null)
                    {
                        var stream = OpenWrite(f);
                        if (stream != null)
                        {
                            stream.Write(m.Data, 0, m.BuffLength);
                            // Progress uses integer division and is truncated. For example, with
                            // Length 1000 and two 400-byte chunks, TransferBytes is 800 and
                            // Progress is 80.
                            f.TransferBytes += m.BuffLength;
                            if (f.Length > 0)
                                f.Progress = (int)(f.TransferBytes * 100 / f.Length);
                            if (f.Root != null)
                            {
                                f.Root.TransferBytes += m.BuffLength;
                                if (f.Root.Length > 0)
                                    f.Root.Progress = (int)(f.Root.TransferBytes * 100 / f.Root.Length);
                            }

                            // Completion is detected only by exact equality, so the file is
                            // finished when the received count lands exactly on Length.
                            if (f.TransferBytes == f.Length)
                            {
                                f.State = ItemInfoState.Completed;
                                ManagerItemState(f);
                                Rename(f);
                            }
                        }
                    }
                }
                else
                {
                    // The folder is set to Transfering on every chunk, not only on the first one.
                    item.State = ItemInfoState.Transfering;
                    ManagerItemState(item);

                    // Desktop peers save under the default directory, and all other devices save
                    // under the phone files path.
                    var path = context.TargetDevice.Type == DeviceType.Desktop ? _Configuration.DefaultDir : _Configuration.DefaultPhoneFilesPath;
                    var filename = FileNamingHelper.RebuildChildrenFullName(path, m.FileName, item.Name, m.RelativePath);
                    // The name and relative path come from the sender, so the rebuilt path must
                    // stay inside the target folder. If it does not, the IOException is caught
                    // below and the folder is marked FileIOError.
                    if (!IsWithinFolder(path, filename))
                    {
                        throw new IOException(string.Format("Received item path is outside the target folder: {0}", filename));
                    }
                    item.FullName = FileNamingHelper.RebuildChildrenFullName(path, item.Name, null, item.RelativePath);
                    // As an example, folder ID "7", relative path "a/b" and name "c.txt" give the
                    // key "7a/bc.txt".
                    var key = item.FileId + m.RelativePath + m.FileName;
                    // A new child is created when none exists yet or when the previous one has
                    // already finished or failed, so a child that is sent again starts from a
                    // fresh entry.
                    if (!_DictionaryChildren.TryGetValue(key, out f) || (f.State != ItemInfoState.Pending && f.State != ItemInfoState.Transfering))
                    {
                        // This FileInfo path is only a starting value. OpenWrite later replaces
                        // FullName with its own temporary path.
                        f = new FileItem(new FileInfo(filename), key)
                        {
                            Root = item as DirectoryItem,
                            RelativePath = m.RelativePath,
                            State = ItemInfoState.Pending,
                            Length = m.FileLength,
                            NeedClassifiedByExtendName = false,
                            IsReceived = true,
                            Remote = (item as DirectoryItem).Remote
                        };

                        _DictionaryChildren[key] = f;
                    }

                    var stream = OpenWrite(f);
                    if (stream != null)
                    {
                        stream.Write(m.Data, 0, m.BuffLength);
                        f.TransferBytes += m.BuffLength;
                        // In this branch only the folder's Progress is updated; the child just
                        // accumulates its bytes.
                        item.TransferBytes += m.BuffLength;
                        if (item.Length > 0)
                            item.Progress = (int)(item.TransferBytes * 100 / item.Length);
                        if (f.TransferBytes == f.Length)
                        {
                            f.State = ItemInfoState.Completed;
                            ManagerItemState(f);
                            Rename(f);
                        }
                    }
                }

                // This completion step is shared by both branches. When the item's total reaches
                // its length, it is marked Completed, the peer is told, folders refresh the UI,
                // and the auto-sync move action runs.
                if (item.TransferBytes == item.Length)
                {
                    item.State = ItemInfoState.Completed;
                    ManagerItemState(item);
                    this.ItemTransferComplete(item);
                    if (item.Type == ItemInfoType.Directory)
                    {
                        item.NotifyUI();
                    }
                    context.ExcuetAutoSyncMoveAction(item);
                }
            }
            catch (Exception e)
            {
                // Any failure here, such as I/O, the path check, the rename or a socket send, is
                // reported to the peer and marks the item FileIOError. The child's stream is also
                // closed if one was already reached.
                Logger.Error(e.Message);
                this.ItemTransferError(item);
                if (f != null)
                {
                    this.CloseWrite(f);
                }
            }

            // These updates run after every chunk that got this far, including failed ones, but
            // not after the early returns above.
            context.UpdateTransferState();
            context.UpdateAutoSyncState();
        }

        private static bool IsWithinFolder(string folder, string fullName)
        {
            // Both paths go through GetFullPath, so ".." segments are resolved before the
            // comparison. An empty folder means the current directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator keeps a sibling such as "C:\Data2\x" from matching the
                // root "C:\Data". The comparison below also ignores case.
                root += Path.DirectorySeparatorChar;
            }

            var target = Path.GetFullPath(fullName);
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ItemTransferComplete(ItemInfoBase item)
        {
            var m = new TransferCompleteMessage(item.FileId, this.LocalDevice.ID);
            context.SocketChannel.SendCommand(m);
        }

        private void ItemTransferError(ItemInfoBase item)
        {
            // The peer is told first. Setting FileIOError afterwards makes ManagerItemState close
            // a file's write stream.
            var m = new TransferErrorMessage(item.FileId, this.LocalDevice.ID);
            context.SocketChannel.SendCommand(m);
            item.State = ItemInfoState.FileIOError;
            this.ManagerItemState(item);
        }

        /// <summary>
        /// For a Transfering item this returns the existing stream, and throws if it has none;
        /// FileDataHandler catches that as a transfer error. For any other non-pending state it
        /// returns null. A Pending item is switched to Transfering, gets a temporary path built
        /// according to the remote device type, IsFile or MIME type, and has its stream opened.
        /// </summary>
        private FileStream OpenWrite(FileItem item)
        {
            if (item.State == ItemInfoState.Transfering)
            {
                if (item.WriteStream == null)
                {
                    throw new NullReferenceException();
                }

                return item.WriteStream;
            }

            if (item.State != ItemInfoState.Pending)
            {
                return null;
            }

            TransferRateHelper.StartCalculateTransferRate(item);
            Logger.Debug(string.Format("Open Write File = {0}", item.Name));
            item.State = ItemInfoState.Transfering;
            this.ManagerItemState(item);

            if (item.Remote?.Type == DeviceType.Desktop)
            {
                item.FullName = FileNamingHelper.RebuildAbsolutePath(false, item.Name, (item.Root == null) ? string.Empty : item.Root.Name, item.RelativePath, suffixal);
            }
            else if (item.IsFile)
            {
                item.FullName = FileNamingHelper.RebuildAbsolutePath(true, item.Name, (item.Root == null) ? string.Empty : item.Root.Name, item.RelativePath, suffixal);
            }
            else
            {
                item.FullName = FileNamingHelper.RebuildAbsolutePathByMimeType(item.Name, item.MediaStoreId, item.Remote?.UserName, item.Remote?.ID, MimeTypeHelper.GetMimeType(item.Name), suffixal);
            }

            // If IsExist reports the file already present at the expected length, the item is
            // marked Completed. Otherwise a leftover file is deleted only when no bytes have been
            // received yet, so a resumed transfer keeps its partial data.
            if (item.IsExist(item.Length))
            {
                item.State = ItemInfoState.Completed;
                this.ManagerItemState(item);
            }
            else if (File.Exists(item.FullName) && item.TransferBytes == 0)
            {
                FileHelper.SafeDelete(item.FullName);
            }

            if (item.WriteStream == null)
            {
                // The stream opens in append mode with write-through, and FileShare.Read lets
                // other readers open the file while it is being written.
                item.WriteStream = new FileStream(item.FullName, FileMode.Append, FileAccess.Write, FileShare.Read, 8192, FileOptions.WriteThrough | FileOptions.Asynchronous);
            }

            // Resumed writes continue after the bytes already received. For example, if 800 bytes
            // arrived earlier, writing restarts at offset 800.
            item.WriteStream.Seek(item.TransferBytes, SeekOrigin.Begin);

            return item.WriteStream;
        }

        private void CloseWrite(FileItem item)
        {
            if (item.WriteStream != null)
            {
                item.WriteStream.Close();
            }

            item.WriteStream = null;

            TransferRateHelper.StopCalculateTransferRate(item);
        }

        private void Rename(FileItem fileItem)
        {
            // The name without the suffix goes through GetNewName before the move. FullName is
            // then updated so that later code sees the final path.
            var newFullname = FileNamingHelper.GetNewName(FileNamingHelper.RemoveSpecifiedSuffixal(fileItem.FullName, suffixal));
            File.Move(fileItem.FullName, newFullname);
            fileItem.FullName = newFullname;
        }

        /// <summary>
        /// Closes the write stream when a file reaches a terminal state, and pushes Transfering up
        /// to a file's root. Cancelling a folder cascades to its transferring children. For an
        /// auto-sync item, a Cancel, SocketError or Completed state is applied to every child,
        /// whatever state the child is in.
        /// </summary>
        public void ManagerItemState(ItemInfoBase item)
        {
            if (item.Type == ItemInfoType.File)
            {
                var f = item as FileItem;
                if (f.State == ItemInfoState.Completed ||
                    f.State == ItemInfoState.Cancel ||
                    f.State == ItemInfoState.FileIOError ||
                    f.State == ItemInfoState.SocketError)
                {
                    this.CloseWrite(f);
                }

                if (f.State == ItemInfoState.Transfering && f.Root != null)
                {
                    f.Root.State = f.State;
                    return;
                }
            }
            else if (item.Type == ItemInfoType.Directory)
            {
                var d = item as DirectoryItem;
                if (d.Children?.Count > 0 && d.State == ItemInfoState.Cancel)
                {
                    d.Children.ForEach(o =>
                    {
                        if (o.State == ItemInfoState.Transfering)
                        {
                            o.State = d.State;
                            this.ManagerItemState(o);
                        }
                    });

                    return;
                }
            }
            else if (item.Type == ItemInfoType.AutoSync)
            {
                var d = item as SyncItem;
                if (d.Children?.Count > 0)
                {
                    if (d.State == ItemInfoState.Cancel || d.State == ItemInfoState.SocketError || d.State == ItemInfoState.Completed)
                    {
                        d.Children.ForEach(o =>
                        {
                            o.State = d.State;
                            this.ManagerItemState(o);
                        });
                    }
                }
            }
        }

        private void ManagerRootStatus(ItemInfoBase item)
        {
            if (item.Root == null)
            {
                return;
            }

            if (item.State == ItemInfoState.Cancel)
            {
                item.Root.State = ItemInfoState.Cancel;
            }

            if (item.State == ItemInfoState.FileIOError ||
                item.State == ItemInfoState.SocketError)
            {
                item.Root.State = item.State;
            }

            if (item.State == ItemInfoState.Transfering)
            {
                item.Root.State = ItemInfoState.Transfering;
            }
        }
    }
}
