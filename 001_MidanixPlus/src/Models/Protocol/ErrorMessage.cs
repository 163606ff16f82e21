/*
 * Error message whose type, cause and message text are filled in after construction through public
 * setters. They are serialized as "type", "cause" and "message", and any left unset stay at their
 * defaults.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ErrorMessage : Message
    {
        public ErrorMessage()
            : base(MessageType.Error)
        {
        }

        [JsonProperty("type")]
        public ErrorType Type
        {
            get;
            set;
        }

        [JsonProperty("cause")]
        public string Cause
        {
            get;
            set;
        }

        [JsonProperty("message")]
        public string Message
        {
            get;
            set;
        }
    }
}
