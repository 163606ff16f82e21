/*
 * Reject message; no own fields, so only the inherited id is serialized.
 */
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class RejectMessage : Message
    {
        internal RejectMessage()
            : base(MessageType.Reject)
        {
        }
    }
}
