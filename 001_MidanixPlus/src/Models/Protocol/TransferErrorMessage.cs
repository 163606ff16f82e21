/*
 * Transfer-error command with the same shape as the completion one: id goes to the base ID and
 * itemId to the public "itemId" field.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{

    /// <summary>
    /// 传输错误指令
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class TransferErrorMessage : Message
    {
        public TransferErrorMessage(string itemId, string id) : base(MessageType.TransferError)
        {
            ID = id;
            ItemId = itemId;
        }

        [JsonProperty(PropertyName = "itemId")]
        public string ItemId;
    }
}
