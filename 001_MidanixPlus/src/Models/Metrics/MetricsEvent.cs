/*
 * Describes one metrics event for JSON, with the name under name and string parameters under
 * params. Type has no JsonProperty and is left out under opt-in serialization.
 */
using System.Collections.Generic;
using Midanix.Plus.Foundation.Util;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Metrics
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MetricsEvent
    {
        /// <summary>
        /// Both enums pass through Conditions.CheckEnum before being stored, and Parameters starts
        /// empty so callers can add entries directly.
        /// </summary>
        public MetricsEvent(MetricsEventType type, MetricsEventName name)
        {
            Type = Conditions.CheckEnum(type);
            Name = Conditions.CheckEnum(name);
            Parameters = new Dictionary<string, string>();
        }

        public MetricsEventType Type { get; set; }

        [JsonProperty("name")]
        public MetricsEventName Name { get; set; }

        [JsonProperty("params")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
