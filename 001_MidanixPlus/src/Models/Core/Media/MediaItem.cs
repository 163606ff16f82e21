/*
 * Base record for media entries read from JSON: id, full path, size and name are all strings, with
 * private setters Json.NET fills through JsonProperty.
 */
using Newtonsoft.Json;
using System;

namespace Midanix.Plus.Models.Core.Media
{
    public class MediaItem
    {
        [JsonProperty("id")]
        public String ID { get; private set; }

        [JsonProperty("fullpath")]
        public String FullPath { get; private set; }

        [JsonProperty("size")]
        public String Size { get; private set; }

        [JsonProperty("name")]
        public String Name { get; private set; }
    }
}
