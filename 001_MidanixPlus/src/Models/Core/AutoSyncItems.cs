/*
 * Groups the files of one automatic sync with a device into three per-kind buckets (pictures,
 * music, video). Each bucket is a SyncItem rooted at the configured default folder plus the device
 * ID. The constructor builds all three buckets and puts them in Children, but marks only the kinds
 * set in the Kinds flags as Pending; the others stay Idle. AddChildren routes files into buckets
 * by media type. The query methods and GetCurrentStatus then read back through those buckets.
 */
using Midanix.Plus.DB;
using Midanix.Plus.Models.Setting;
using Strings = Midanix.Plus.Resources.Strings;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Midanix.Plus.Models.Core
{
    public class AutoSyncItems
    {
        /// <summary>
        /// Kept so GetCurrentStatus can copy its ID into the record.
        /// </summary>
        private Device targetDevice;

        public AutoSyncItems(AutoSyncKindType kind, AutoSyncActionType action, Device targetDevice)
        {
            this.Action = action;
            this.Kinds = kind;
            this.Children = new List<ItemInfoBase>();

            this.targetDevice = targetDevice;
            
            // Configuration comes from the service locator, so it must be registered before any
            // instance is built.
            var configuration = ServiceLocator.Current.GetInstance<Configuration>();
            var picturePath = configuration.DefaultPicturesPath;
            // With a device ID the bucket points at a per-device subfolder of the default path;
            // with a null or empty ID the default folder itself is used.
            if (!string.IsNullOrEmpty(targetDevice.ID))
            {
                picturePath = Path.Combine(picturePath, targetDevice.ID);
            }
            this.Photos = new SyncItem(picturePath, Strings.Browse.Pictures);
            this.Photos.State = ItemInfoState.Idle;
            this.Photos.Remote = targetDevice;
            var musicPath = configuration.DefaultMusicPath;
            if (!string.IsNullOrEmpty(targetDevice.ID))
            {
                musicPath = Path.Combine(musicPath, targetDevice.ID);
            }
            this.Audios = new SyncItem(musicPath, Strings.Browse.Music);
            this.Audios.State = ItemInfoState.Idle;
            this.Audios.Remote = targetDevice;
            var videoPath = configuration.DefaultVideosPath;
            if (!string.IsNullOrEmpty(targetDevice.ID))
            {
                videoPath = Path.Combine(videoPath, targetDevice.ID);
            }
            this.Videos = new SyncItem(videoPath, Strings.Browse.Video);
            this.Videos.State = ItemInfoState.Idle;
            this.Videos.Remote = targetDevice;

            // Kinds is a flag set: for example, Audio combined with Photo marks those two buckets
            // Pending and leaves Videos Idle.
            if ((this.Kinds & AutoSyncKindType.Audio) == AutoSyncKindType.Audio)
            {
                this.Audios.State = ItemInfoState.Pending;
            }

            if ((this.Kinds & AutoSyncKindType.Video) == AutoSyncKindType.Video)
            {
                this.Videos.State = ItemInfoState.Pending;
            }

            if ((this.Kinds & AutoSyncKindType.Photo) == AutoSyncKindType.Photo)
            {
                this.Photos.State = ItemInfoState.Pending;
            }

            // All three buckets always go into Children, whatever Kinds says, in the order Photos,
            // Audios, Videos.
            this.Children.Add(this.Photos);
            this.Children.Add(this.Audios);
            this.Children.Add(this.Videos);
        }

        public SyncItem Photos { get; private set; }
        public SyncItem Audios { get; private set; }
        public SyncItem Videos { get; private set; }
        public List<ItemInfoBase> Children { get; private set; }
        public AutoSyncActionType Action { get; set; }
        public AutoSyncKindType Kinds { get; set; }
        public DateTime SyncFinishedTime { get; set; }
        public DateTime SyncStartTime { get; set; }

        /// <summary>
        /// True while any bucket holds a child that is Transfering or Pending; the buckets' own
        /// Pending state does not count, so with no files this is false.
        /// </summary>
        public bool IsOngoing
        {
            get { return this.Photos.IsOngoing || this.Audios.IsOngoing || this.Videos.IsOngoing; }
        }

        /// <summary>
        /// Returns the Kinds-selected buckets in the order Photos, Videos, Audios, unlike the order
        /// of Children.
        /// </summary>
        public List<ItemInfoBase> GetSyncingChildren()
        {
            List<ItemInfoBase> syncingChildren = new List<ItemInfoBase>();
            if ((this.Kinds & AutoSyncKindType.Photo) == AutoSyncKindType.Photo)
            {
                syncingChildren.Add(this.Photos);
            }

            if ((this.Kinds & AutoSyncKindType.Video) == AutoSyncKindType.Video)
            {
                syncingChildren.Add(this.Videos);
            }

            if ((this.Kinds & AutoSyncKindType.Audio) == AutoSyncKindType.Audio)
            {
                syncingChildren.Add(this.Audios);
            }

            return syncingChildren;
        }

        private bool IsAlreadySyncToday()
        {
            if (this.SyncFinishedTime.Year == DateTime.Now.Year &&
                this.SyncFinishedTime.Month == DateTime.Now.Month &&
                this.SyncFinishedTime.Day == DateTime.Now.Day)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks image first, then audio, then video. Items whose Type is not File are ignored,
        /// and a file of none of these types throws. Routing ignores Kinds.
        /// </summary>
        public void AddChildren(ItemInfoBase item)
        {
            if (item.Type == ItemInfoType.File)
            {
                if (((FileItem)item).IsImage)
                {
                    this.Photos.AddChildren(item);
                }
                else if (((FileItem)item).IsAudio)
                {
                    this.Audios.AddChildren(item);
                }
                else if (((FileItem)item).IsVideo)
                {
                    this.Videos.AddChildren(item);
                }
                else
                {
                    throw new Exception();
                }
            }
        }

        /// <summary>
        /// Marks each empty bucket Completed so kinds with nothing to send are not left Pending; it
        /// is meaningful only after all files have been added.
        /// </summary>
        public void CheckNoFileChildren()
        {
            this.Children.ForEach(item =>
            {
                var syncItem = item as SyncItem;
                if (syncItem != null && syncItem.Count == 0)
                {
                    syncItem.State = ItemInfoState.Completed;
                }
            });
        }

        public void AddChildren(List<ItemInfoBase> items)
        {
            items.ForEach(this.AddChildren);
        }

        /// <summary>
        /// Returns the first file whose FileId matches, searching buckets in Children order, or
        /// null when none matches.
        /// </summary>
        public FileItem GetItemByID(string fileId)
        {
            foreach (var child in this.Children)
            {
                if (child != null && child.Type == ItemInfoType.AutoSync)
                {
                    var item = ((SyncItem)child).GetChildByID(fileId);
                    if (item != null)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Flattens only the Kinds-selected buckets' files into a new list, so files routed into
        /// unselected buckets are left out.
        /// </summary>
        public List<ItemInfoBase> GetGrandChildren()
        {
            var allGrandChildren = new List<ItemInfoBase>();

            if ((this.Kinds & AutoSyncKindType.Photo) == AutoSyncKindType.Photo)
            {
                allGrandChildren.AddRange(this.Photos.Children);
            }

            if ((this.Kinds & AutoSyncKindType.Video) == AutoSyncKindType.Video)
            {
                allGrandChildren.AddRange(this.Videos.Children);
            }

            if ((this.Kinds & AutoSyncKindType.Audio) == AutoSyncKindType.Audio)
            {
                allGrandChildren.AddRange(this.Audios.Children);
            }

            return allGrandChildren;
        }

        /// <summary>
        /// Sums each bucket's Length, which SyncItem.AddChildren grows per added file, over all
        /// three buckets regardless of Kinds.
        /// </summary>
        public long GetGrandChildrenLength()
        {
            long length = 0;

            foreach (var childItem in this.Children)
            {
                length += childItem.Length;
            }

            return length;
        }

        /// <summary>
        /// File counts come straight from each bucket's Children; OtherFileNumber is always zero
        /// since AddChildren never stores other files.
        /// </summary>
        public AutoSyncRecord GetCurrentStatus(AutoSyncResult autoSyncResult)
        {
            return new AutoSyncRecord
            {
                DeviceID = targetDevice.ID,
                SyncAction = this.Action,
                SyncKind = this.Kinds,
                StartTime = this.SyncStartTime,
                EndTime = this.SyncFinishedTime,
                AudioFileNumber = this.Audios.Children.Count,
                ImageFileNumber = this.Photos.Children.Count,
                VedioFileNumber = this.Videos.Children.Count,
                OtherFileNumber = 0,
                SyncResult = autoSyncResult
            };
        }
    }
}
