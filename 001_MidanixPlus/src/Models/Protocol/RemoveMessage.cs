/*
 * Asks for the removal of one item by full path, sent as "path". The path cannot change after
 * construction.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RemoveMessage : Message
    {
        public RemoveMessage(string fullpath) : base(MessageType.Remove)
        {
            Path = fullpath;
        }

        [JsonProperty("path")]
        public string Path { get; }
    }
}
