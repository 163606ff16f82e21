using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class NotificationMessage : Message
    {
        /// <summary>
        /// Under opt-in serialization these properties carry no JsonProperty, so Json.NET neither
        /// writes nor reads them.
        /// </summary>
        public NotificationMessage() : base(MessageType.Notification)
        {
        }

        public byte[] Icon { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }
    }
}
