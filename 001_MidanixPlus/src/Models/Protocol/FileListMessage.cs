/*
 * Splits a list of items into FileListMessage objects whose JSON stays under a size limit.
 * FileListSplitHelper copies the items once, then grows a range one item at a time and serializes
 * each candidate to measure it. Whenever the next range is too large, it emits the last range that
 * fit. Every chunk carries the same id, the total item count and the auto-sync flag.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Util = Midanix.Plus.Util;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class FileListMessage : Message
    {
        [JsonConstructor]
        internal FileListMessage()
            : base(MessageType.FileList)
        {
        }

        internal FileListMessage(string id, IEnumerable<ItemInfoBase> fileList, bool isForAutoSync)
            : base(MessageType.FileList)
        {
            ID = id;
            Contents = fileList;
            IsForAutoSync = isForAutoSync;
        }
        /// <summary>
        /// 文件列表  
        /// </summary>
        [JsonProperty("itemList")]
        internal IEnumerable<ItemInfoBase> Contents
        {
            get;
            set;
        }

        /// <summary>
        /// 所有文件数量
        /// </summary>
        [JsonProperty("totalcount")]
        internal int TotalFileCounts
        {
            get;
            set;
        }

        [JsonProperty("isForAutoSync")]
        internal bool IsForAutoSync
        {
            get;
            set;
        }
    }

    class FileListSplitHelper
    {
        private string _Id;
        private List<ItemInfoBase> _Items;
        private bool _isForAutoSync;

        internal FileListSplitHelper(string id, IEnumerable<ItemInfoBase> items, bool isForAutoSync)
        {
            _Id = id;
            _Items = items.ToList();
            _isForAutoSync = isForAutoSync;
        }

        /// <summary>
        /// Returns null, not an empty list, when the id is empty or there are no items.
        /// </summary>
        internal List<Message> GetAllFileListMessage()
        {
            List<Message> list = new List<Message>();


            if (string.IsNullOrEmpty(_Id) || _Items == null || _Items.Count() <= 0)
            {
                return null;
            }
            int baseMsgLength = Encoding.UTF8.GetBytes(_Id).Length;
            // The limit is 8000 minus the id's UTF-8 size minus 4 bytes. A 36-byte id gives 8000 -
            // 36 - 4 = 7960, and JSON exactly equal to the limit already counts as too large.
            int expectLength = 8000 - baseMsgLength - 4;// 4 is Byte size of a Int32

            int totalLength = _Items.Count;
            int index = 0;
            int range = 1;
            FileListMessage message = null;
            int i = 0;
            // i advances only when the current range fits, so the item that overflowed starts the
            // next chunk. Example with three items where only two fit together: [0] fits, [0,1]
            // fits and [0,1,2] overflows, so [0,1] is emitted and [2] starts again and ends as the
            // final chunk.
            while (i < totalLength)
            {
                message = new FileListMessage(_Id, _Items.GetRange(index, range), _isForAutoSync);
                message.TotalFileCounts = totalLength;
                string messageContent = Util.Convertor.ToJson(message);
                if (Encoding.UTF8.GetBytes(messageContent).Length >= expectLength)
                {
                    if (range <= 1)
                    {
                        // A single item that is too large on its own cannot be split further, so
                        // the whole call throws ArgumentException.
                        throw new ArgumentException();
                    }
                    {
                        FileListMessage upMsg = new FileListMessage(_Id, _Items.GetRange(index, range - 1), _isForAutoSync);
                        upMsg.TotalFileCounts = totalLength;
                        list.Add(upMsg);
                    }
                    message = null;
                    index = i;
                    range = 1;
                }
                else
                {
                    range += 1;
                    i += 1;
                }
            }
            if (message != null)
            {
                list.Add(message);
            }
            return list;
        }
    }
}
