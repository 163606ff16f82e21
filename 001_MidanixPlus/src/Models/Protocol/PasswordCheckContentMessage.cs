using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    /// <summary>
    /// 用來交換輸入密碼/產出密碼 Hash 值的識別，
    /// 在同段時間中，雙方只允許有一個交易
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PasswordCheckContentMessage : Message
    {
        /// <summary>
        /// Public because Json.NET builds this message when it arrives.
        /// </summary>
        [JsonConstructor]
        public PasswordCheckContentMessage()
            : base(MessageType.PasswordCheckContent)
        {

        }

        /// <summary>
        /// One message carries one step of the password exchange. Only one exchange may run at a
        /// time between the two sides.
        /// </summary>
        public PasswordCheckContentMessage(byte[] payload, PayloadState state)
            : base(MessageType.PasswordCheckContent)
        {
            this.Payload = payload;
            this.PayloadState = state;
        }

        /// <summary>
        /// 序列化後的 Payload 值
        /// </summary>
        [JsonProperty(PropertyName = "Payload")]
        public byte[] Payload { get; set; }

        /// <summary>
        /// 可以大致分成 Init／Continue／Final 三大步驟，
        /// 詳細設定請看 SPake2 of jcpake_integration.cs
        /// </summary>
        [JsonProperty(PropertyName = "PayloadState")]
        public PayloadState PayloadState { get; set; }
    }
}
