/*
 * Password check cancel message whose only own field is the user name, written as "name"; Json.NET
 * builds it through the protected parameterless constructor, and senders use the one taking the
 * name.
 */
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    /// <summary>
    /// 取消，就是取消，通常是使用者點取消聯機
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PasswordCheckCancleMessage : Message
    {
        [JsonConstructor]
        protected PasswordCheckCancleMessage()
            : base(MessageType.PasswordCheckCancel)
        {

        }

        public PasswordCheckCancleMessage(string userName)
            : base(MessageType.PasswordCheckCancel)
        {
            this.Name = userName;
        }

        /// <summary>
        /// 裝置名稱
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
