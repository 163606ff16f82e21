/*
 * Fixed 8-byte packet header: magic byte, version, packet type, message type, then the body length
 * as a 4-byte int in the machine's byte order from BitConverter. Parse checks each field in turn
 * and throws ArgumentException on the first that fails, so a returned header has a defined packet
 * type and message type and a body length no larger than PacketBase.PacketBodyLength.
 */
using System;

namespace Midanix.Plus.Models.Protocol
{
    class PacketHeader
    {
        internal const int Length = 8;

        internal const byte Magic = 0x2B; // ++ Midanix+ now ++

        internal const byte PacketVersion = 2;

        internal byte Version { get; set; }

        internal PacketType PacketType { get; set; }

        internal MessageType MsgType { get; set; }

        internal int BodyLength { get; set; }

        internal byte[] ToBytes()
        {
            var bytes = new byte[Length];
            bytes[0] = Magic;
            // Parse accepts only PacketVersion, so writing any other Version makes the receiving
            // side reject the header.
            bytes[1] = Version;
            bytes[2] = (byte)PacketType;
            bytes[3] = (byte)MsgType;
            Array.Copy(BitConverter.GetBytes(BodyLength), 0, bytes, 4, 4);
            return bytes;
        }

        internal static PacketHeader Parse(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            // Longer input is accepted; only the first 8 bytes are read.
            if (bytes.Length < Length)
            {
                throw new ArgumentException(string.Format("The length of input should be {0}", Length));
            }

            if (!bytes[0].Equals(Magic))
            {
                throw new ArgumentException("Invalid magic packet");
            }

            if (bytes[1] != PacketVersion)
            {
                throw new ArgumentException("Invalid packet version");
            }

            if (!Enum.IsDefined(typeof(PacketType), bytes[2]))
            {
                throw new ArgumentException("Invalid packet type");
            }

            if (!Enum.IsDefined(typeof(MessageType), bytes[3]))
            {
                throw new ArgumentException("Invalid message type");
            }

            // Example: bytes 4 to 7 of 10 00 00 00 read as 16 on a little-endian machine.
            int bodyLength = BitConverter.ToInt32(bytes, 4);

            if (bodyLength > PacketBase.PacketBodyLength)
            {
                throw new ArgumentException("Invalid packet body length");
            }

            return new PacketHeader
            {
                Version = bytes[1],
                PacketType = (PacketType) bytes[2],
                MsgType = (MessageType) bytes[3],
                BodyLength = bodyLength
            };
        }
    }    
}
