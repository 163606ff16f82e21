/*
 * Immutable pull request. id becomes the base ID, and the browse type, the list of ids or paths
 * and the thumbnail flag are sent as "type", "ids" and "thumbnail". Ids keeps the caller's list
 * itself.
 */
using System.Collections.Generic;
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PullMessage : Message
    {
        public PullMessage(string id, BrowseType type, List<string> idOrPaths, bool thumbnail) : base(MessageType.Pull)
        {
            ID = id;
            Type = type;
            Ids = idOrPaths;
            Thumbnail = thumbnail;
        }

        [JsonProperty("thumbnail")]
        public bool Thumbnail { get; }

        [JsonProperty("type")]
        public BrowseType Type { get; }

        [JsonProperty("ids")]
        public List<string> Ids { get; }

    }
}
