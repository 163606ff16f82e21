/*
 * Adds album name, artist and a numeric duration to the base media record, filled from the JSON
 * fields album, artist and duration.
 */
using Newtonsoft.Json;
using System;

namespace Midanix.Plus.Models.Core.Media
{
    public class AudioItem : MediaItem
    {
        [JsonProperty("album")]
        public String AlbumName { get; private set; }

        [JsonProperty("duration")]
        public long Duration { get; private set; }

        [JsonProperty("artist")]
        public String Artist { get; private set; }
    }
}
