/*
 * Storage figures from the phone. The parameterless JsonConstructor lets Newtonsoft create the
 * object and then fill "totalSize" and "availableSize" through the setters.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PhoneInfoMessage : Message
    {
        [JsonConstructor]
        public PhoneInfoMessage() : base(MessageType.PhoneInfo)
        {
        }

        [JsonProperty("totalSize")]
        public long TotalSize { get; set; }

        [JsonProperty("availableSize")]
        public long AvailableSize { get; set; }
    }
}
