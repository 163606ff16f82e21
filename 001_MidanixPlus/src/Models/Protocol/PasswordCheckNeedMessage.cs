/*
 * Message of type PasswordCheckRequire whose only own field is the user name, written as "name";
 * Json.NET builds it through the protected parameterless constructor, and senders use the one
 * taking the name.
 */
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    /// <summary>
    /// 需要你驗證PIN碼，你知道怎麼做，不能只是 OK 就算了喔
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PasswordCheckNeedMessage : Message
    {
        [JsonConstructor]
        protected PasswordCheckNeedMessage()
            : base(MessageType.PasswordCheckRequire)
        {

        }

        public PasswordCheckNeedMessage(string userName)
            : base(MessageType.PasswordCheckRequire)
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
