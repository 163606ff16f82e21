/*
 * Extends the media record with album name plus height and width, which are kept as strings as
 * read from JSON.
 */
using Newtonsoft.Json;
using System;

namespace Midanix.Plus.Models.Core.Media
{
    public class ImageItem : MediaItem
    {
        [JsonProperty("album")]
        public String AlbumName { get; private set; }

        [JsonProperty("height")]
        public String Height { get; private set; }

        [JsonProperty("width")]
        public String Width { get; private set; }
    }
}
