/*
 * Pairs a device ID with a name for JSON, under the keys ID and Name.
 */
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Interface
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TrustDevice
    {
        [JsonProperty(PropertyName = "ID")]
        public string ID { get; set; }

        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }
    }
}
