/*
 * Binary data packet made of a header followed by the bytes of a DataMessage body. ToBytes writes
 * both into a buffer of PacketMaxLength, while FromBytes picks the body parser from the header's
 * message type: FileData, Thumbnail or SMSImage, with any other type throwing ArgumentException.
 */
using System;

namespace Midanix.Plus.Models.Protocol
{
    class DataPacket : PacketBase
    {
        internal DataPacket(FileDataMessage message)
            : base(PacketType.Data, message.MsgType)
        {
            Body = message;
        }

        internal DataPacket()
            : base(PacketType.Data, MessageType.FileData)
        {

        }

        internal DataMessage Body { get; set; }

        internal override byte[] ToBytes()
        {
            // The header advertises PacketBodyLength, the full body capacity, rather than
            // measuring what Body.ToBytes returns; unused buffer bytes stay zero.
            Header.BodyLength = PacketBodyLength;

            byte[] byteBuffer = new byte[PacketMaxLength];

            int curIndex = 0;

            AppendBytes(Header.ToBytes(), byteBuffer, ref curIndex);
            AppendBytes(Body.ToBytes(), byteBuffer, ref curIndex);

            return byteBuffer;
        }

        internal static DataPacket FromBytes(PacketHeader header, byte[] arrByte)
        {
            var packet = new DataPacket();

            if (header.MsgType == MessageType.FileData)
            {
                packet.Body = FileDataMessage.FromBytes(arrByte);
            }
            else if (header.MsgType == MessageType.Thumbnail)
            {
                packet.Body = ThumbnailMessage.FromBytes(arrByte);
            }
            else if (header.MsgType == MessageType.SMSImage)
            {
                packet.Body = SMSImageMessage.FromBytes(arrByte);
            }
            else
            {
                throw new ArgumentException();
            }

            return packet;
        }
    }
}
