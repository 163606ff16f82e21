/*
 * SMS request sent as JSON, with every field set after construction through public setters.
 * RequestType selects the request, and the dialogue, date, count, message id and token fields go
 * under the keys shown on each property.
 */
using Midanix.Plus.Models.SMS;
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class SMSRequestMessage : Message
    {
        public SMSRequestMessage() : base(MessageType.SMSRequest)
        {
            // MessageList starts as an empty list, so an unset list serializes as [] and not null.
            MessageList = new List<SMSMessage>();
        }

        [JsonProperty("requestType")]
        public SMSRequestType RequestType { get; set; }

        [JsonProperty("dialogue_ID")]
        public int DialogueID { get; set; }

        [JsonProperty("lastDate")]
        public long LastDate { get; set; }

        [JsonProperty("countWanted")]
        public int CountWanted { get; set; }

        [JsonProperty("msg_ID")]
        public int MessageID { get; set; }

        [JsonProperty("messageList")]
        public IEnumerable<SMSMessage> MessageList { get; set; }

        [JsonProperty("token")]
        public long Token { get; set; }
    }
}
