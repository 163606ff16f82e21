/*
 * One-byte pull reply: OK (0) or NotFound (1).
 */
namespace Midanix.Plus.Models.Protocol
{
    public enum PullResponse : byte
    {
        OK,
        NotFound,
    }
}
