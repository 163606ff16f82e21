/*
 * Adds album name, a numeric duration and a resolution string to the base media record, mapped
 * from their JSON fields.
 */
using Newtonsoft.Json;
using System;

namespace Midanix.Plus.Models.Core.Media
{
    public class VideoItem : MediaItem
    {
        [JsonProperty("album")]
        public String AlbumName { get; private set; }

        [JsonProperty("duration")]
        public long Duration { get; private set; }

        [JsonProperty("resolution")]
        public String Resolution { get; private set; }
    }
}
