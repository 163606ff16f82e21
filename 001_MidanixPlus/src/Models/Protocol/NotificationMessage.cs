/*
 * Notification with an icon, a title and text, all set after construction. Newtonsoft writes the
 * icon bytes as a Base64 string under "icon".
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class NotificationMessage : Message
    {
        public NotificationMessage() : base(MessageType.Notification)
        {
        }

        [JsonProperty("icon")]
        public byte[] Icon { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
