using Newtonsoft.Json;
using System;

namespace Midanix.Plus.Models.Core.Media
{
    /// <summary>
    /// Image entry. Height and width are kept as strings, not numbers.
    /// </summary>
    public class ImageItem : MediaItem
    {
        [JsonProperty("album")]
        public String AlbumName { get; }

        [JsonProperty("height")]
        public String Height { get; }

        [JsonProperty("width")]
        public String Width { get; }
    }
}
