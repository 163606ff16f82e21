/*
 * Payload rounds one to four, then RoundFinished.
 */
namespace Midanix.Plus.Models.Protocol
{
    public enum PayloadState
    {
        Round1,
        Round2,
        Round3,
        Round4,
        RoundFinished,
    }
}
