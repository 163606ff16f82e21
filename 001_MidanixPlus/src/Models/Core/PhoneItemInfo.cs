/*
 * Wraps a browsed item for display and chooses the image to show for it. If a cached thumbnail
 * file exists on disk, that file is used. Otherwise a bundled icon is picked from the item kind,
 * the browse category and, in plain file listings, the file name. The constructor works out where
 * the thumbnail would be stored for each remote device and creates that folder. HasThumbnail
 * checks whether the file is there, and UpdateThumbnail raises a change notification so a bound
 * view reads Thumbnail again once the file appears.
 */
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Models.Setting;
using GalaSoft.MvvmLight;
using CommonServiceLocator;
using System.IO;
using Midanix.Plus.Util;

namespace Midanix.Plus.Models.Core
{
    public class PhoneItemInfo : ObservableObject
    {
        /// <summary>
        /// This is resolved through the service locator when the object is constructed, so a
        /// Configuration instance must be registered before any item is created.
        /// </summary>
        private Configuration config = ServiceLocator.Current.GetInstance<Configuration>();

        public PhoneItemInfo(ItemInfoBase itemInfo, BrowseType type)
        {
            this.ItemInfo = itemInfo;
            this.Type = type;
            // If the item has no remote ID, no thumbnail path is built and DefaultThumbnail stays
            // null. File.Exists returns false for null, so HasThumbnail then reports no thumbnail.
            if (itemInfo != null && itemInfo.Remote != null && !string.IsNullOrEmpty(itemInfo.Remote.ID))
            {
                // Thumbnails are grouped in one subfolder per remote device ID under the
                // configured thumbnail root. The folder is created right away, even if no
                // thumbnail is ever written into it.
                var path = Path.Combine(this.config.DefaultThumbnailPath, itemInfo.Remote.ID);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // The thumbnail file name is the media store ID followed by the configured suffix.
                // For example, ID 42 with suffix S gives the file "42S" inside that device folder.
                this.DefaultThumbnail = Path.Combine(path, itemInfo.MediaStoreId + this.config.DefaultThumbnailSuffix);
            }
        }

        public string Thumbnail
        {
            get
            {
                // A cached thumbnail takes priority over every icon, but HasThumbnail only accepts
                // files, so directories never reach this branch and fall through.
                if (HasThumbnail())
                {
                    return this.DefaultThumbnail;
                }

                // Directories always get the folder icon, whatever the browse category is.
                if (this.ItemInfo.Type == ItemInfoType.Directory)
                {
                    return "/Midanix+;component/Resources/Images/Browse/Folder.png";
                }

                switch (this.Type)
                {
                    case BrowseType.Audio:
                    {
                        return "/Midanix+;component/Resources/Images/Browse/Music.png";
                    }

                    case BrowseType.Image:
                    {
                        return "/Midanix+;component/Resources/Images/Browse/Picture.png";
                    }

                    case BrowseType.Video:
                    {
                        return "/Midanix+;component/Resources/Images/Browse/Video.png";
                    }

                    // In the generic file listing the category says nothing about the content, so
                    // the icon is chosen from the file name. The checks run in this order and the
                    // first match wins; a name that matches none of them gets the generic file
                    // icon.
                    case BrowseType.Files:
                    {
                        if (BrowseContentHelper.IsPicutre(this.ItemInfo?.Name))
                        {
                            return "/Midanix+;component/Resources/Images/Browse/Picture.png";
                        }
                        if (BrowseContentHelper.IsVideo(this.ItemInfo?.Name))
                        {
                            return "/Midanix+;component/Resources/Images/Browse/Video.png";
                        }
                        if (BrowseContentHelper.IsAudio(this.ItemInfo?.Name))
                        {
                            return "/Midanix+;component/Resources/Images/Browse/Music.png";
                        }
                        if (BrowseContentHelper.IsDocument(this.ItemInfo?.Name))
                        {
                            return "/Midanix+;component/Resources/Images/Browse/Document.png";
                        }
                        if (BrowseContentHelper.IsPPT(this.ItemInfo?.Name))
                        {
                            return "/Midanix+;component/Resources/Images/Browse/powerpoint.png";
                        }
                        if (BrowseContentHelper.IsExcel(this.ItemInfo?.Name))
                        {
                            return "/Midanix+;component/Resources/Images/Browse/Excel.png";
                        }
                        if (BrowseContentHelper.IsZip(this.ItemInfo?.Name))
                        {
                            return "/Midanix+;component/Resources/Images/Browse/zip_file.png";
                        }
                        return "/Midanix+;component/Resources/Images/Browse/Generic_file.png";
                    }

                    default:
                    {
                        return "/Midanix+;component/Resources/Images/Browse/Generic_file.png";
                    }
                }

            }
        }

        /// <summary>
        /// Only the constructor sets this here, and it stays null when the item had no remote ID.
        /// </summary>
        public string DefaultThumbnail { get; set; }

        public BrowseType Type { get; }

        public ItemInfoBase ItemInfo { get; }

        /// <summary>
        /// Like the Thumbnail getter, this reads ItemInfo.Type, so both assume the item was
        /// constructed with a non-null ItemInfo.
        /// </summary>
        public bool HasThumbnail()
        {
            return this.ItemInfo.Type == ItemInfoType.File && File.Exists(this.DefaultThumbnail);
        }

        /// <summary>
        /// Call this after a thumbnail file has been written, so that bindings evaluate Thumbnail
        /// again and switch from the icon to the file.
        /// </summary>
        public void UpdateThumbnail()
        {
            this.RaisePropertyChanged("Thumbnail");
        }
    }
}
