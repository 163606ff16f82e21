/*
 * Carries one device's auto-sync settings as JSON. Only the three attributed properties are
 * serialized, under the names ID, kinds and action.
 */
namespace Midanix.Plus.Models.Interface
{
    using Midanix.Plus.Models.Core;
    using Newtonsoft.Json;

    [JsonObject(MemberSerialization.OptIn)]
    public class AutoSyncProperty
    {
        [JsonProperty(PropertyName = "ID")]
        public string ID { get; set; }

        [JsonProperty(PropertyName = "kinds")]
        public AutoSyncKindType Kinds { get; set; }

        [JsonProperty(PropertyName = "action")]
        public AutoSyncActionType Action { get; set; }

        /// <summary>
        /// Requires both a kind and an action other than None; IsValid itself is not serialized.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return this.Kinds != AutoSyncKindType.None && this.Action != AutoSyncActionType.None;
            }
        }
    }
}
