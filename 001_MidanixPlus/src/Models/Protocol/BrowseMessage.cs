/*
 * Messages for browsing remote items by type and path. The abstract BrowseMessage holds the two
 * fields that every variant shares and lets each subclass choose its MessageType. Each subclass
 * adds only its own payload: a page position and size, a count, or lists of files and directories.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    public abstract class BrowseMessage : Message
    {
        public BrowseMessage(BrowseType type, string path, MessageType messageType) : base(messageType)
        {
            Path = path;
            Type = type;
        }

        /// <summary>
        /// Type and Path are get-only, so the constructor sets them once.
        /// </summary>
        [JsonProperty("browsetype")]
        public BrowseType Type { get; }

        [JsonProperty("path")]
        public string Path { get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class BrowseCountMessage : BrowseMessage
    {
        public BrowseCountMessage(BrowseType type, string path) : base(type, path, MessageType.BrowseCount)
        { }
    }


    [JsonObject(MemberSerialization.OptIn)]
    public class BrowseItemsMessage : BrowseMessage
    {
        /// <summary>
        /// Index and Size go out under the keys "offset" and "length", and their values pass
        /// through unchanged.
        /// </summary>
        public BrowseItemsMessage(BrowseType type, int index, int size, string path) : base(type, path, MessageType.BrowseItems)
        {
            Index = index;
            Size = size;
        }

        [JsonProperty("offset")]
        public int Index { get; }

        [JsonProperty("length")]
        public int Size { get; }
    }

    /// <summary>
    /// Count is serialized as "count" next to the inherited "browsetype" and "path".
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BrowseCountResultMessage : BrowseMessage
    {
        public BrowseCountResultMessage(BrowseType type, int count, string path) : base(type, path, MessageType.BrowseCountResult)
        {
            Count = count;
        }

        /// <summary>
        /// 数量
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class BrowseItemsResultMessage : BrowseMessage
    {
        /// <summary>
        /// Both lists are stored as the references passed in, so changing those lists after
        /// construction changes what gets serialized.
        /// </summary>
        public BrowseItemsResultMessage(BrowseType type, int index, System.Collections.Generic.List<Core.FileItem> fileItems, System.Collections.Generic.List<Core.DirectoryItem> directoryItems, string path) : base(type, path, MessageType.BrowseItemsResult)
        {
            Index = index;
            FileItems = fileItems;
            DirectoryItems = directoryItems;
        }

        /// <summary>
        /// 偏移量
        /// </summary>
        [JsonProperty("offset")]
        public int Index { get; }

        [JsonProperty("files")]
        public System.Collections.Generic.List<Core.FileItem> FileItems { get; }

        [JsonProperty("dirs")]
        public System.Collections.Generic.List<Core.DirectoryItem> DirectoryItems { get; }
    }
}
