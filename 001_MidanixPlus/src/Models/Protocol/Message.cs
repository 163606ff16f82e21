/*
 * Base of all protocol messages; with opt-in serialization only ID is written, as "id", while
 * MsgType is set by subclass constructors and kept out of the JSON.
 */
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Message
    {
        [JsonConstructor]
        protected Message()
        {
        }
		
        protected Message(MessageType msgType)
        {
            MsgType = msgType;
        }

        [JsonProperty(PropertyName = "id")]
        public string ID { get; set; }

        public MessageType MsgType { get; set; }
    }
}
