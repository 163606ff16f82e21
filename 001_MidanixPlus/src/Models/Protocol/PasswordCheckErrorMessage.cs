/*
 * Password check error message whose only own field is the user name, written as "name"; Json.NET
 * builds it through the protected parameterless constructor, and senders use the one taking the
 * name.
 */
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    /// <summary>
    /// 密碼驗證錯誤
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PasswordCheckErrorMessage : Message
    {
        [JsonConstructor]
        protected PasswordCheckErrorMessage()
            : base(MessageType.PasswordCheckError)
        {

        }

        public PasswordCheckErrorMessage(string userName)
            : base(MessageType.PasswordCheckError)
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
