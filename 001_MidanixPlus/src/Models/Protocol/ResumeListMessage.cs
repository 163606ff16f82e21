/*
 * Resume-list messages and their splitter. ResumeListSplitHelper cuts a list of items into
 * ResumeListMessage chunks the same way FileListSplitHelper does, but without an auto-sync flag.
 * Each chunk holds as many consecutive items as fit under the JSON size limit and carries the
 * total item count. ResumeMessage is a Resume message with no fields of its own.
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
    internal class ResumeListMessage : Message
    {
        [JsonConstructor]
        internal ResumeListMessage()
            : base(MessageType.ResumeList)
        {
        }

        internal ResumeListMessage(string id, IEnumerable<ItemInfoBase> fileList)
            : base(MessageType.ResumeList)
        {
            ID = id;
            Contents = fileList;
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
    }

    class ResumeListSplitHelper
    {
        private string _Id;
        private List<ItemInfoBase> _Items;

        internal ResumeListSplitHelper(string id, IEnumerable<ItemInfoBase> items)
        {
            _Id = id;
            _Items = items.ToList();
        }

        /// <summary>
        /// Returns null for an empty id or no items. Otherwise the list holds at least one chunk,
        /// and item order is kept across chunks.
        /// </summary>
        internal List<Message> GetAllFileListMessage()
        {
            List<Message> list = new List<Message>();


            if (string.IsNullOrEmpty(_Id) || _Items == null || _Items.Count() <= 0)
            {
                return null;
            }
            int baseMsgLength = Encoding.UTF8.GetBytes(_Id).Length;
            // With a 10-byte UTF-8 id the limit is 8000 - 10 - 4 = 7986 bytes of JSON, and
            // reaching it exactly already forces a split.
            int expectLength = 8000 - baseMsgLength - 4;// 4 is Byte size of a Int32

            int totalLength = _Items.Count;
            int index = 0;
            int range = 1;
            ResumeListMessage message = null;
            int i = 0;
            while (i < totalLength)
            {
                message = new ResumeListMessage(_Id, _Items.GetRange(index, range));
                message.TotalFileCounts = totalLength;
                string messageContent = Util.Convertor.ToJson(message);
                // On overflow, the previous range, one item shorter, is emitted, and item i starts
                // a fresh range of one. i is not advanced, so that item is measured again.
                if (Encoding.UTF8.GetBytes(messageContent).Length >= expectLength)
                {
                    if (range <= 1)
                    {
                        // One item whose JSON alone reaches the limit makes the call throw
                        // ArgumentException.
                        throw new ArgumentException();
                    }
                    {
                        ResumeListMessage upMsg = new ResumeListMessage(_Id, _Items.GetRange(index, range - 1));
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

    [JsonObject(MemberSerialization.OptIn)]
    internal class ResumeMessage : Message
    {
        [JsonConstructor]
        internal ResumeMessage()
            : base(MessageType.Resume)
        {
        }
    }

}
