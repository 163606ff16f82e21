/*
 * Browse categories numbered 1 to 4: Audio, Image, Video, Files.
 */
namespace Midanix.Plus.Models.Protocol
{
    public enum BrowseType
    {
        Audio = 1,
        Image = 2,
        Video = 3,
        Files = 4,
    }
}
