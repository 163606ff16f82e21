/*
 * Packet kinds in one byte: HeartBeat 0, General 1, Data 2.
 */
namespace Midanix.Plus.Models.Protocol
{
    enum PacketType : byte
    {
        HeartBeat,
        General,
        Data,
    }
}
