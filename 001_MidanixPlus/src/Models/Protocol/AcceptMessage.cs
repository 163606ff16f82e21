/*
 * Accept reply in the JSON protocol; with opt-in serialization only RunToken, as "runToken", is
 * written beside the base id.
 */
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class AcceptMessage : Message
    {
        internal AcceptMessage()
            : base(MessageType.Accept)
        {
        }

        [JsonProperty("runToken")]
        public string RunToken { get; set; }
    }
}
