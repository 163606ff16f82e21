/*
 * Transfer-complete command. The constructor takes itemId first and id second, storing id as the
 * base ID and sending itemId as "itemId".
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{

    /// <summary>
    /// 传输完成指令
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class TransferCompleteMessage : Message
    {
        public TransferCompleteMessage(string itemId, string id) : base(MessageType.TransferComplete)
        {
            ID = id;
            ItemId = itemId;
        }

        [JsonProperty(PropertyName = "itemId")]
        public string ItemId;
    }
}
