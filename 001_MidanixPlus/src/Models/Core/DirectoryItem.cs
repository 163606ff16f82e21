/*
 * Represents a folder as a tree node whose contents are scanned from disk the first time Children
 * is read and then cached. The scan recurses into subfolders, skips entries with system, hidden
 * and similar attributes, and flattens the result into one list of files and empty folders, each
 * carrying its immediate Parent, the top-level Root and a RelativePath from that root. Size, file
 * count and lookup by full path are all computed from that cached list, so later disk changes are
 * not seen unless Children is replaced.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NLog;

namespace Midanix.Plus.Models.Core
{
    public class DirectoryItem : ItemInfoBase
    {
        private List<ItemInfoBase> children;

        /// <summary>
        /// Used by Json.NET to create instances; passes a null id to the base.
        /// </summary>
        [JsonConstructor]
        public DirectoryItem() : base(null)
        {

        }

        public DirectoryItem(string fullname) : this(new DirectoryInfo(fullname),true)
        {

        }

        public DirectoryItem(DirectoryInfo directoryInfo, bool root , string id =null) : base(id)
        {
            if (directoryInfo == null)
            {
                throw new ArgumentNullException(nameof(directoryInfo));
            }

            FullName = directoryInfo.FullName;
            // Path.GetFileName gives the last path segment, e.g. C:\Data\Photos yields Photos; a
            // drive root such as C:\ yields an empty name.
            Name = Path.GetFileName(FullName);
            if (!root) {
                Root = this;
            }
        }

        /// <summary>
        /// return the DirectoryInfo of this directory.
        /// </summary>
        public DirectoryInfo DirectoryInfo
        {
            get { return new DirectoryInfo(FullName); }
        }

        public override ItemInfoType Type
        {
            get
            {
                return ItemInfoType.Directory;
            }
        }

        public override long ActualLength
        {
            // Sums the current on-disk sizes of the flattened children; reading Children triggers
            // the scan if needed, and a failed scan gives 0.
            get { return Children?.Sum(child => child.ActualLength) ?? 0; }
        }

        public override bool Exists
        {
            get
            {
                return Directory.Exists(FullName);
            }
        }

        /// <summary>
        /// Builds the flattened listing for dirItem: its files, then whatever recursing into each
        /// visible subfolder returns. Only the top call passes firstLevel true, so an empty top
        /// folder returns an empty list instead of itself.
        /// </summary>
        private List<ItemInfoBase> GetChildren(DirectoryItem dirItem , bool firstLevel=false)
        {
            var treeInfos = new List<ItemInfoBase>();
            // Both queries below are deferred Select projections, so each enumeration (the Count
            // calls and the loops) builds new item objects. RelativePath grows one folder per
            // level: children of the top folder get an empty path, those in its subfolder B get
            // B\, and those in B\C get B\C\.
            DirectoryInfo dirInfo = dirItem.DirectoryInfo;


            // 加载目录
            IEnumerable<DirectoryItem> directories = dirInfo.GetDirectories("*", SearchOption.TopDirectoryOnly)
                                                        .Where(dir => (dir.Attributes & (FileAttributes.System | FileAttributes.Hidden | FileAttributes.Device | FileAttributes.Temporary | FileAttributes.SparseFile
                                                    | FileAttributes.Encrypted | FileAttributes.IntegrityStream | FileAttributes.NoScrubData)) == 0)
                                                        .Select(dir => new DirectoryItem(new DirectoryInfo(dir.FullName), false, dirItem.FileId)
                                                        {
                                                            Parent = dirItem,    // 指向父节点
                                                            Root = dirItem.Root == null ? dirItem : dirItem.Root,
                                                            RelativePath = dirItem.Root == null ? "" : dirItem.RelativePath + dirItem.Name + "\\"
                                                        });

            // 加载文件
            IEnumerable<FileItem> files = dirInfo.GetFiles("*.*", SearchOption.TopDirectoryOnly)
                                                  .Where(file => (file.Attributes & (FileAttributes.System | FileAttributes.Hidden | FileAttributes.Device | FileAttributes.Temporary | FileAttributes.SparseFile
                                                    | FileAttributes.Encrypted | FileAttributes.IntegrityStream | FileAttributes.NoScrubData)) == 0)
                                                   .Select(file => new FileItem(new FileInfo(file.FullName), dirItem.FileId)
                                                   {
                                                       Parent = dirItem,
                                                       Root = dirItem.Root == null ? dirItem : dirItem.Root,
                                                       RelativePath = dirItem.Root == null ? "" : dirItem.RelativePath + dirItem.Name + "\\"
                                                   });

            //空的文件夹直接添加 且 文件夹大小为0
            if (directories.Count() == 0 && files.Count() == 0 && !firstLevel)
            {
                // A folder with no visible entries stands in for itself with Length 0, so empty
                // subfolders still appear in the flattened list.
                dirItem.Length = 0;
                treeInfos.Add(dirItem);
            }
            else
            {
                foreach (FileItem item in files)
                {
                    // Length is fixed to the file's size at scan time, while ActualLength keeps
                    // reading the disk.
                    item.Length = item.ActualLength;
                    treeInfos.Add(item);
                }

                foreach (DirectoryItem item in directories)
                {
                    // Only the files and empty folders of the subtree are merged in. An unreadable
                    // subfolder (e.g. access denied) is left out instead of failing the whole listing.
                    List<ItemInfoBase> subTreeInfos = null;
                    try
                    {
                        subTreeInfos = GetChildren(item);
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                    {
                        logger.Error("Get Children error: " + ex.Message);
                    }
                    if (subTreeInfos != null)
                        treeInfos.AddRange(subTreeInfos);
                }
            }
            return treeInfos;
        }

        public List<ItemInfoBase> Children
        {
            get
            {
                // The field, not the property, is checked so the scan runs once and is then
                // cached; a failed scan leaves the field null, so the next read tries again.
                if (children == null)
                {
                    try
                    {
                        children = GetChildren(this, true);
                    }
                    catch (Exception ex) {
                        // Any exception at the top level, not only access errors, is logged and
                        // reported as a null list.
                        logger.Error("Get Children error: " + ex.Message);
                        return null;
                    }
                }

                return children;
            }
            set
            {
                // Null is rejected so a loaded list cannot be cleared; assigning a list replaces
                // the cache without rescanning.
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                children = value;
            }
        }

        public long FileCount
        {
            get
            {
                if (Children != null)
                {
                    // Counts files only, since folder entries in the flattened list are empty
                    // folders whose own FileCount is 0. Example: a top folder holding a.txt,
                    // B\c.txt and an empty D lists a.txt, c.txt and D, giving 1 + 1 + 0 = 2.
                    return Children.Sum(child =>
                    {
                        DirectoryItem dirItem = child as DirectoryItem;
                        if (dirItem == null)
                        {
                            return 1;
                        }
                        else
                        {
                            return dirItem.FileCount;
                        }
                    });
                }
                return 0;
            }
        }

        internal FileItem GetChildByID(string metaDataID)
        {
            // Checks the cached field so a lookup never starts a disk scan; before Children has
            // been read the result is null.
            if (children == null) return null;

            foreach (var child in Children)
            {
                var file = child as FileItem;
                if (file != null)
                {
                    // The argument is matched against the file's full path with an ordinal,
                    // case-sensitive comparison.
                    if (file.FullName == metaDataID)
                        return file;
                }
                else
                {
                    var dir = child as DirectoryItem;
                    if (dir != null)
                    {
                        // Recursion only finds files under folder entries whose own children were
                        // already loaded or assigned.
                        var fItem = dir.GetChildByID(metaDataID);
                        if (fItem != null)
                            return fItem;
                    }
                }
            }

            return null;
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
