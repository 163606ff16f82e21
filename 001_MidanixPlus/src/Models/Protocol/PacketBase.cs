/*
 * Abstract base for protocol packets, holding the PacketHeader and a copy helper that subclasses
 * can use when building the array returned by ToBytes.
 */
using System;


namespace Midanix.Plus.Models.Protocol
{
    internal abstract class PacketBase
    {
        protected PacketBase()
        {
        }

        protected PacketBase(PacketHeader header)
        {
            Header = header;
        }

        protected PacketBase(PacketType type, MessageType msgtype)
            : this(type, msgtype, 0)
        {
        }

        /// <summary>
        /// The header always takes PacketHeader.PacketVersion; the two-argument constructor passes
        /// 0 as the body length.
        /// </summary>
        protected PacketBase(PacketType type, MessageType msgtype, int bodyLength)
        {
            Header = new PacketHeader
            {
                Version = PacketHeader.PacketVersion,
                PacketType = type,
                BodyLength = bodyLength,
                MsgType = msgtype
            };
        }


        public PacketHeader Header { get; protected set; }


        /// <summary>
        /// Copies all of source and moves the index past it, so successive calls lay bytes end to
        /// end: index 8 with a 4-byte source fills 8..11 and leaves 12.
        /// </summary>
        internal static void AppendBytes(byte[] source, byte[] destination, ref int indexInDestination)
        {
            Array.Copy(source, 0, destination, indexInDestination, source.Length);
            indexInDestination += source.Length;
        }

        internal const int PacketMaxLength = 8192;
        /// <summary>
        /// PacketBodyLength is 8 less than PacketMaxLength.
        /// </summary>
        internal const int PacketBodyLength = 8184;

        internal abstract byte[] ToBytes();
    }
}
