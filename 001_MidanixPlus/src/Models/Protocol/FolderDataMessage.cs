/*
 * Describes one folder in a transfer. The constructor stores contextid as the base ID and sets
 * four public fields, serialized as "folderId", "name", "relativePath" and "isRoot". Because they
 * are fields, they can be changed after construction.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FolderDataMessage : Message
    {
        [JsonProperty("folderId")]
        public string FolderID;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("relativePath")]
        public string RelativePath;

        [JsonProperty("isRoot")]
        public bool IsRoot;

        public FolderDataMessage(string contextid, string folderId, string name, string relativePath, bool isRoot) : base(MessageType.FolderData)
        {
            ID = contextid;
            FolderID = folderId;
            Name = name;
            RelativePath = relativePath;
            IsRoot = isRoot;
        }
    }
}
