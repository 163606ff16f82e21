/*
 * Cancel message with no fields of its own; only the inherited id is serialized.
 */
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class CancelMessage : Message
    {
        public CancelMessage()
            : base(MessageType.Cancel)
        {

        }
    }
}
