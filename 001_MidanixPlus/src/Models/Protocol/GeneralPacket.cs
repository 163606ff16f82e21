/*
 * Packet whose body is the UTF-8 JSON of a Message, built from a message for sending or from a
 * parsed header and raw body on receipt. ToBytes sets the header's length to the body size, then
 * copies header and body into a buffer of PacketMaxLength.
 */
using System.Text;
using Midanix.Plus.Util;

namespace Midanix.Plus.Models.Protocol
{
    class GeneralPacket : PacketBase
    {
        internal GeneralPacket(Message message)
            : base(PacketType.General, message.MsgType)
        {
            // Because MsgType has no JsonProperty the JSON omits it, so the type handed to the
            // base is what identifies the message to the receiver.
            string json = Convertor.ToJson(message);
            this.Body = Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// The types given to the base are placeholders, because the parsed header is assigned
        /// right after.
        /// </summary>
        internal GeneralPacket(PacketHeader header)
            : base(PacketType.General, MessageType.Ignore)
        {
            this.Header = header;
        }

        internal byte[] Body { get; set; }

        internal override byte[] ToBytes()
        {
            Header.BodyLength = Body.Length;

            byte[] byteBuffer = new byte[PacketMaxLength];
            int curIndex = 0;

            AppendBytes(Header.ToBytes(), byteBuffer, ref curIndex);
            AppendBytes(Body, byteBuffer, ref curIndex);

            return byteBuffer;
        }

        internal static GeneralPacket FromBytes(PacketHeader header, byte[] body)
        {
            return new GeneralPacket(header)
            {
                Body = body
            };
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
