/*
 * Cancel request naming one transfer item. The constructor takes itemId first and id second: id
 * becomes the base ID, and itemId is a public field sent as "itemId".
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{

    /// <summary>
    /// 取消传输请求，只有手机发送到电脑，详细参考：https://msdn.microsoft.com/en-us/library/windows/desktop/aa362828(v=vs.85).aspx?f=255&MSPPError=-2147217396
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class CancelTransferMessage : Message
    {
        public CancelTransferMessage(string itemId, string id) : base(MessageType.CancelTransfer)
        {
            ID = id;
            ItemId = itemId;
        }

        [JsonProperty(PropertyName = "itemId")]
        public string ItemId;
    }
}
