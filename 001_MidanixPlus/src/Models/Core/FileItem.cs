/*
 * Represents a single file whose identity is its full path, with size and existence read from disk
 * on demand and its kind inferred from the MIME type looked up by its name. Streams and a sync
 * flag can be attached for callers. With opt-in JSON serialization, only members marked for it are
 * written.
 */
using Midanix.Plus.Util;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Midanix.Plus.Models.Core
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FileItem : ItemInfoBase
    {

        private bool needClassifiedByExtendName = true;

        [JsonConstructor]
        public FileItem() : base(null)
        {

        }

        /// <summary>
        /// The file need not exist; only the full path and file name are taken.
        /// </summary>
        public FileItem(FileInfo fileInfo, string id = null) : base(id)
        {
            if (fileInfo == null)
            {
                throw new ArgumentNullException(nameof(fileInfo));
            }

            FullName = fileInfo.FullName;
            Name = Path.GetFileName(FullName);
        }

        public bool NeedClassifiedByExtendName
        {
            get { return needClassifiedByExtendName; }

            set { needClassifiedByExtendName = value; }
        }

        /// <summary>
        /// 获取文件的FileInfo类型信息
        /// </summary>
		public FileInfo FileInfo
        {
            // A new FileInfo on each read, so ActualLength reports the current size and throws
            // FileNotFoundException if the file is gone.
            get { return new FileInfo(FullName); }
        }

        public override ItemInfoType Type
        {
            get { return ItemInfoType.File; }
        }

        public override long ActualLength
        {
            get { return FileInfo.Length; }
        }

        public override bool Exists
        {
            get
            {
                return File.Exists(FullName);
            }
        }

        public DateTime LastWriteTime { get; set; }

        /// <summary>
        /// True only when the file exists and its size equals length exactly, e.g. a 900-byte file
        /// checked against 1000 gives false.
        /// </summary>
        public bool IsExist(long length)
        {
            return File.Exists(FullName) && new FileInfo(FullName).Length == length;
        }

        public FileStream ReadStream { get; set; }

        public FileStream WriteStream { get; set; }

        public bool IsSyncItem { get; set; }

        public bool IsImage
        {
            get
            {
                // 根据扩展名进行判断
                return MimeTypeHelper.GetMimeType(this.Name).StartsWith("image");
            }
        }

        public bool IsAudio
        {
            get
            {
                // 根据扩展名进行判断
                return MimeTypeHelper.GetMimeType(this.Name).StartsWith("audio");
            }
        }

        public bool IsVideo
        {
            get
            {
                // 根据扩展名进行判断
                return MimeTypeHelper.GetMimeType(this.Name).StartsWith("video");
            }
        }

        public bool IsFile
        {
            get
            {
                // Anything not image, audio or video counts as a file; turning
                // NeedClassifiedByExtendName off makes every item count as a file while IsImage
                // and the others still answer by MIME type.
                return (!IsImage && !IsAudio && !IsVideo) || !needClassifiedByExtendName;
            }
        }
    }
}
