/*
 * Heartbeat packet made of the header alone: its body length is set to 0 and the rest of the
 * PacketMaxLength buffer stays zero.
 */
namespace Midanix.Plus.Models.Protocol
{
    class HeartbeatPacket : PacketBase
    {
        internal HeartbeatPacket()
            : base(PacketType.HeartBeat, MessageType.Ignore)
        {
        }

        internal override byte[] ToBytes()
        {
            Header.BodyLength = 0;

            byte[] byteBuffer = new byte[PacketMaxLength];
            int curIndex = 0;

            AppendBytes(Header.ToBytes(), byteBuffer, ref curIndex);

            return byteBuffer;
        }
    }    
}
