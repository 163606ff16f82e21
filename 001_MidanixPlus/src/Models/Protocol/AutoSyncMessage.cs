/*
 * Immutable auto-sync command. The constructor fixes MessageType.AutoSync and stores the kinds and
 * the action, which cannot change afterwards.
 */
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    public class AutoSyncMessage : Message
    {
        public AutoSyncMessage(AutoSyncKindType kinds, AutoSyncActionType action) : base(MessageType.AutoSync)
        {
            Kinds = kinds;
            Action = action;
        }

        [JsonProperty("kinds")]
        public AutoSyncKindType Kinds { get; }

        /// <summary>
        /// The single Action value travels under the plural key "actions".
        /// </summary>
        [JsonProperty("actions")]
        public AutoSyncActionType Action { get; }
    }
}
