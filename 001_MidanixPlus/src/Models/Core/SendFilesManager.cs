/*
 * Runs a background loop that sends a connection context's pending files and folders as chunked
 * data messages. Each pass takes the first Pending entry of the context's send list and passes it
 * to the file or folder sender. When no pending entry is left, the loop waits on an auto-reset
 * event that Send or StopSendFiles sets. Each file is read through its own stream, opened on first
 * use and positioned at TransferBytes, so interrupted files resume. Folders walk their children
 * recursively and skip bytes already sent. ManagerItemState closes readers on terminal states and
 * cascades folder cancels, and ManagerRootStatus passes a child's completion or error up to its
 * parent.
 */
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Models.Setting;
using CommonServiceLocator;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace Midanix.Plus.Models.Core
{
    class SendFilesManager
    {
        private readonly BackgroundWorker worker;
        private readonly CoreContext context;
        /// <summary>
        /// Because this is an auto-reset event, each Set releases exactly one wait. A Set made
        /// while the loop is busy is kept until the loop next waits.
        /// </summary>
        private readonly AutoResetEvent sendSignal = new AutoResetEvent(false);
        private readonly LocalDevice localDevice = ServiceLocator.Current.GetInstance<LocalDevice>();

        internal event Action<ItemInfoBase> ItemTransferErrorHappenned;

        /// <summary>
        /// The worker starts right away and keeps running until StopSendFiles is called.
        /// </summary>
        internal SendFilesManager(CoreContext context)
        {
            this.context = context;
            this.worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            this.worker.DoWork += (sender, args) => { this.SendingFilesProc(); };
            this.worker.RunWorkerAsync();
        }

        internal void Send()
        {
            // Call this after adding items to the send list, so the waiting loop scans the list
            // again.
            this.sendSignal.Set();
        }

        internal void StopSendFiles()
        {
            // CancelAsync only sets a flag. The Set that follows wakes the waiting loop so it can
            // see the flag and exit.
            this.worker.CancelAsync();
            this.sendSignal.Set();
            this.context.SendFileList.Clear();
        }

        /// <summary>
        /// This does not change State itself. ManagerItemState and the sending loop act on whatever
        /// state the caller has already set.
        /// </summary>
        internal void Cancel(ItemInfoBase item)
        {
            if (item.Type == ItemInfoType.File)
            {
                var file = item as FileItem;
                if (file.ReadStream != null)
                {
                    file.ReadStream.Close();
                }

                file.ReadStream = null;
            }

            this.ManagerItemState(item);
        }

        internal void ManagerItemState(ItemInfoBase item)
        {
            if (item.Type == ItemInfoType.File)
            {
                var f = item as FileItem;
                if (f.State == ItemInfoState.Completed ||
                    f.State == ItemInfoState.Cancel ||
                    f.State == ItemInfoState.FileIOError ||
                    f.State == ItemInfoState.SocketError)
                {
                    this.CloseReader(f);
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
                }
            }

            // Root status is applied for every item type, after any cascade to children has
            // finished.
            this.ManagerRootStatus(item);
        }

        private void SendingFilesProc()
        {
            while (!this.worker.CancellationPending)
            {
                while (true)
                {
                    // The first Pending entry is looked up again on every pass. Sending moves an
                    // item out of Pending, which is what lets the loop move on to the next one.
                    var target = this.context.SendFileList?.FirstOrDefault(o => { return o.State == ItemInfoState.Pending; });
                    if (target == null)
                    {
                        this.context.UpdateTransferState();
                        break;
                    }

                    try
                    {
                        switch (target.Type)
                        {
                            case ItemInfoType.File:
                                this.SendingSingleFile((FileItem)target);
                                break;
                            case ItemInfoType.Directory:
                                this.SendingSingleFolder((DirectoryItem)target);
                                break;
                        }
                    }
                    catch
                    {
                        // Any exception raises the event with the failed item, and the loop then
                        // goes on to the next pending entry.
                        this.ItemTransferErrorHappenned?.Invoke(target);
                    }

                    // A lost socket or a disconnect ends this pass, and the loop goes back to
                    // waiting for the next signal.
                    if (!this.context.SocketChannel.IsAvailable || this.context.State != ContextState.Connected)
                    {
                        break;
                    }
                }

                this.sendSignal.WaitOne();
            }
        }

        /// <summary>
        /// Setting belongFolder marks the file as a child of a folder being sent, which turns on
        /// the per-chunk check of the root's state.
        /// </summary>
        private void SendingSingleFile(FileItem item, bool belongFolder = false)
        {
            if (this.context.State != ContextState.Connected)
            {
                return;
            }

            if (!this.context.SocketChannel.IsAvailable)
            {
                item.State = ItemInfoState.SocketError;
                this.ManagerItemState(item);
                return;
            }

            // OpenRead moves a Pending item to Transfering. If the item is in any other state, the
            // checks below fail and nothing is sent.
            var stream = this.OpenRead(item, item.TransferBytes);
            // An empty file is still announced with one zero-length message. On the receiving side
            // its TransferBytes and Length are both 0, which meets the completion check.
            if (item.Length == 0 && item.State == ItemInfoState.Transfering)
            {
                var m = new FileDataMessage(this.localDevice.ID, item.FileId, item.RelativePath, item.Name);
                var buff = new byte[m.DataLength];
                m.Offset = 0;
                m.Data = buff;
                m.BuffLength = 0;
                m.FileLength = 0;

                this.context.SocketChannel.SendData(m);
                return;
            }

            var readBytes = item.TransferBytes;
            while (readBytes < item.Length && item.State == ItemInfoState.Transfering)
            {
                // A folder child stops as soon as its root leaves Transfering, for example on a
                // cancel, and takes on the root's state.
                if (belongFolder && item.Root.State != ItemInfoState.Transfering)
                {
                    item.State = item.Root.State;
                    this.ManagerItemState(item);
                    if (item.ReadStream != null)
                    {
                        item.ReadStream.Close();
                        item.ReadStream = null;
                    }

                    break;
                }

                var m = new FileDataMessage(this.localDevice.ID, item.FileId, item.RelativePath, item.Name);
                var buff = new byte[m.DataLength];
                int len;
                long offset;
                // Read returns false at the end of the stream, or if the item has left
                // Transfering, in which case it also closes the stream.
                if (!this.Read(item, stream, buff, out len, out offset))
                {
                    break;
                }

                m.Offset = offset;
                m.Data = buff;
                m.BuffLength = len;
                m.FileLength = item.Length;
                this.context.SocketChannel.SendData(m);
                // For example, with Length 10 and a 4-byte chunk buffer, chunks of 4, 4 and 2
                // bytes are sent before readBytes reaches Length.
                readBytes += len;

                // A disconnect returns without changing the item's state, while an unavailable
                // socket marks the item SocketError.
                if (this.context.State != ContextState.Connected)
                {
                    return;
                }

                if (!this.context.SocketChannel.IsAvailable)
                {
                    item.State = ItemInfoState.SocketError;
                    this.ManagerItemState(item);
                    return;
                }
            }
        }

        private void SendingSingleFolder(DirectoryItem directory)
        {
            if (this.context.State != ContextState.Connected)
            {
                return;
            }

            if (!this.context.SocketChannel.IsAvailable)
            {
                directory.State = ItemInfoState.SocketError;
                this.ManagerItemState(directory);
                return;
            }

            // A folder without a Root is the top of the transfer and is switched to Transfering. A
            // nested folder only goes on while its root is still Transfering.
            var rootFolder = directory.Root == null;
            if (rootFolder)
            {
                directory.State = ItemInfoState.Transfering;
                this.ManagerItemState(directory);
            }
            else
            {
                if (directory.Root.State != ItemInfoState.Transfering)
                {
                    return;
                }
            }

            // An empty folder is sent as one FolderDataMessage command carrying the root flag,
            // instead of as any file data.
            if (directory.Children == null || directory.Children != null && directory.Children.Count <= 0)
            {
                directory.TransferBytes = directory.TransferBytes;
                var message = new FolderDataMessage(this.localDevice.ID, directory.FileId, directory.Name, directory.RelativePath, rootFolder);
                this.context.SocketChannel.SendCommand(message);
                return;
            }

            // The folder's TransferBytes count is used to skip children that were already fully
            // sent. For example, with 1500 bytes done and children of 1000, 800 and 300 bytes, the
            // first child is skipped (500 bytes remain), the second resumes at offset 500, and the
            // third is sent whole.
            var bytes = directory.TransferBytes;
            foreach (var item in directory.Children)
            {
                // Each child is reset to Pending so that OpenRead opens it again. Children skipped
                // by the byte count stay in the Pending state.
                item.State = ItemInfoState.Pending;
                this.ManagerItemState(item);
                switch (item.Type)
                {
                    case ItemInfoType.File:
                        {
                            if (bytes > 0)
                            {
                                if (item.Length <= bytes)
                                {
                                    bytes -= item.Length;
                                }
                                else
                                {
                                    item.TransferBytes = bytes;
                                    this.SendingSingleFile((FileItem)item, true);
                                    bytes = 0;
                                }
                            }
                            else
                            {
                                this.SendingSingleFile((FileItem)item, true);
                            }

                            break;
                        }

                    case ItemInfoType.Directory:
                        {
                            this.SendingSingleFolder((DirectoryItem)item);
                            break;
                        }
                }

                if (this.context.State != ContextState.Connected)
                {
                    return;
                }

                if (!this.context.SocketChannel.IsAvailable)
                {
                    item.State = ItemInfoState.SocketError;
                    this.ManagerItemState(item);
                    return;
                }
            }
        }

        private FileStream OpenRead(FileItem item, long offset)
        {
            // Follows the same state rules as OpenWrite on the receiving side: reuse the stream
            // while Transfering, return null for other non-pending states, and open the stream for
            // Pending.
            if (item.State == ItemInfoState.Transfering)
            {
                if (item.ReadStream == null)
                {
                    throw new NullReferenceException();
                }

                return item.ReadStream;
            }

            if (item.State != ItemInfoState.Pending)
            {
                return null;
            }

            TransferRateHelper.StartCalculateTransferRate(item);
            item.State = ItemInfoState.Transfering;
            this.ManagerItemState(item);
            // The root is also moved from Pending to Transfering, so that a folder child's
            // per-chunk root check does not stop it.
            if (item.Root != null && item.Root.State == ItemInfoState.Pending)
            {
                item.Root.State = ItemInfoState.Transfering;
                this.ManagerItemState(item);
            }

            item.ReadStream = new FileStream(item.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
            item.ReadStream.Seek(offset, SeekOrigin.Begin);

            return item.ReadStream;
        }

        private bool Read(FileItem item, FileStream stream, byte[] buffer, out int read, out long offset)
        {
            if (item.State != ItemInfoState.Transfering)
            {
                stream.Close();
                read = 0;
                offset = 0;
                return false;
            }

            // The stream position before the read is reported as the chunk's offset.
            offset = stream.Position;
            read = stream.Read(buffer, 0, buffer.Length);
            return read > 0;
        }

        private void CloseReader(FileItem item)
        {
            if (item.ReadStream != null)
            {
                item.ReadStream.Close();
            }

            item.ReadStream = null;
            TransferRateHelper.StopCalculateTransferRate(item);
        }

        /// <summary>
        /// The root becomes Completed only when every one of its children is Completed; the
        /// children come from either a directory root or a sync root. FileIOError and SocketError
        /// are passed to the root directly, but Cancel is not passed up here.
        /// </summary>
        private void ManagerRootStatus(ItemInfoBase item)
        {
            if (item.Root == null)
            {
                return;
            }

            if (item.State == ItemInfoState.Completed)
            {
                var children = item.Root.Type == ItemInfoType.Directory ? ((DirectoryItem)item.Root).Children : ((SyncItem)item.Root).Children;
                if (children.All(c => c.State == ItemInfoState.Completed))
                {
                    item.Root.State = ItemInfoState.Completed;
                }
            }

            if (item.State == ItemInfoState.FileIOError ||
                item.State == ItemInfoState.SocketError)
            {
                item.Root.State = item.State;
            }
        }
    }
}
