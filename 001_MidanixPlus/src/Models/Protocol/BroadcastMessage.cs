using System;
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    /// <summary>
    /// Broadcast 使用
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BroadcastMessage : Message
    {
        [JsonConstructor]
        protected BroadcastMessage()
            : base(MessageType.Broadcast)
        {

        }

        /// <summary>
        /// State comes from the argument, not device.State. AppVersion is not set here, and IsBack
        /// defaults to false.
        /// </summary>
        public BroadcastMessage(Device device, DeviceState state, bool isback = false)
            : base(MessageType.Broadcast)
        {
            ID = device.ID;
            Name = device.UserName;
            State = state;
            OS = device.OS;
            OSVersion = device.OSVersion;
            Type = device.Type;
            IPAddress = device.IPAddress;
            this.IsBack = isback;
        }

        /// <summary>
        /// 裝置名稱
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// 裝置類型（註：粗分類用）
        /// </summary>
        [JsonProperty(PropertyName = "state")]
        public DeviceState State { get; set; }

        /// <summary>
        /// 作業系統
        /// </summary>
        [JsonProperty(PropertyName = "os")]
        public OS OS { get; set; }

        /// <summary>
        /// 作業系統版本號
        /// </summary>
        [JsonProperty(PropertyName = "osver")]
        public Version OSVersion { get; set; }

        /// <summary>
        /// 裝置類型（註：細分類用）
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public DeviceType Type { get; set; }

        /// <summary>
        /// IP 位址
        /// </summary>
        [JsonProperty(PropertyName = "ip")]
        public string IPAddress { get; set; }


        // 註：1.6 开始加入
        /// <summary>
        /// 1. IsBack - true, 回送搜尋結果
        /// </summary>
        [JsonProperty(PropertyName = "back")]
        public bool IsBack { get; set; }

        // 手機上需用此進行版本判斷
        // (由 Message 移動至此, 原本是所有物件都有的. 為避免未來手機又使用錯誤, 故移到 Connect 與 Broadcast 用的 Message 物件)
        [JsonProperty("appver")]
        public string AppVersion { get; set; }
    }
}
