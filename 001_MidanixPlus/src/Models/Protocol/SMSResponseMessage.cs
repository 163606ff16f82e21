/*
 * SMS reply sent as JSON. Every field is a public setter filled after construction, carrying
 * contacts, messages, counts and the result of a requested action.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using Midanix.Plus.Models.SMS;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class SMSResponseMessage : Message
    {
        public SMSResponseMessage() : base(MessageType.SMSResponse)
        {
        }

        [JsonProperty("responseType")]
        public SMSResponseType ResponseType
        {
            get;
            set;
        }

        /// <summary>
        /// ContactList and MessageList start null; unlike SMSRequestMessage, this class creates no
        /// empty list.
        /// </summary>
        [JsonProperty("contactList")]
        public IEnumerable<SMSContact> ContactList
        {
            get;
            set;
        }

        [JsonProperty("messageList")]
        public IEnumerable<SMSMessage> MessageList
        {
            get;
            set;
        }

        [JsonProperty("totalcount")]
        public int TotalItemCounts
        {
            get;
            set;
        }

        [JsonProperty("isLastBatch")]
        public bool IsLastBatch
        {
            get;
            set;
        }

        /// <summary>
        /// The key here is "dialogID" while the request uses "dialogue_ID", and each key string
        /// must match what the peer sends or reads.
        /// </summary>
        [JsonProperty("dialogID")]
        public int DialogID
        {
            get;
            set;
        }

        /// <summary>
        /// RequestMsgID is sent as "requestMsgID", which differs from the request's "msg_ID" key.
        /// </summary>
        [JsonProperty("requestMsgID")]
        public int RequestMsgID
        {
            get;
            set;
        }

        [JsonProperty("actionResult")]
        public SMSRequestActionResult ActionResult
        {
            get;
            set;
        }

        /// <summary>
        /// 返回回去的时间格式
        /// </summary>
        [JsonProperty("token")]
        public long Token{
            get;
            set;
        }

        /// <summary>
        /// 尴尬的时间格式问题
        /// </summary>
        [JsonProperty("strDate")]
        public string StrDate { 
            get;
            set;
        }
    }
}
