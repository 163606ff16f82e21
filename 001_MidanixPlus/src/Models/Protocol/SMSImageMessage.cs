/*
 * Carries one piece of an SMS image as a binary packet body and reads it back. ToBytes and
 * FromBytes must walk the same field order, and the constructor fixes every value. Offset and
 * TotalDataLength place the piece within the whole image, while the length written just before the
 * data is the piece's own size.
 */
using Midanix.Plus.Foundation.Util;
using System;
using System.Text;

namespace Midanix.Plus.Models.Protocol
{
    public class SMSImageMessage : DataMessage
    {
        /// <summary>
        /// 短信图片传输指令构造方法
        /// </summary>
        /// <param name="contextId">唯一标识id</param>
        /// <param name="token">唯一标识短信对话</param>
        /// <param name="type">标识短信图片类型</param>
        /// <param name="packageIndex">传输包的位置</param>
        /// <param name="packageTotalCount">传输包的总数量</param>
        /// <param name="offset">当前传输包在总图片数据中的偏移量</param>
        /// <param name="totalDataLength">总图片数据的字节数</param>
        /// <param name="data">图片数据尽量不超过 8000-36-54=7910</param>
        public SMSImageMessage(string contextId, int token, SMSImageMessageType type, int packageIndex, int packageTotalCount, int offset, int totalDataLength, byte[] data) : base(MessageType.SMSImage)
        {
            ID = contextId;
            Token = token;
            PackageIndex = packageIndex;
            PackageTotalCount = packageTotalCount;
            Offset = offset;
            Type = Conditions.CheckEnum(type);
            TotalDataLength = totalDataLength;
            Data = data;
        }

        /// <summary> 
        /// 标识是否是同一个短信对话。
        /// </summary>
        public int Token
        {
            get;
        }

        /// <summary>
        /// 传输包的位置
        /// </summary>
        public int PackageIndex
        {
            get;
        }

        /// <summary>
        /// 流的传输包的总数量 数据流总长度除以流数据长度7900即是总数量
        /// </summary>
        public int PackageTotalCount
        {
            get;
        }

        /// <summary>
        /// 当前传输包在总图片数据中的偏移量
        /// </summary>
        public int Offset
        {
            get;
        }

        public SMSImageMessageType Type
        {
            get;
        }

        public int TotalDataLength
        {
            get;
        }

        public byte[] Data
        {
            get;
        }

        /// <summary>
        /// Data must be non-null, because Data.Length is written as its length prefix. The buffer
        /// is always PacketBodyLength bytes, zero-padded after the data.
        /// </summary>
        public override byte[] ToBytes()
        {
            // Order: int32 byte count of the UTF-16 id, then the id bytes, Token, PackageIndex,
            // PackageTotalCount, Offset, Type as one byte, TotalDataLength, Data.Length and Data.
            // Integers use BitConverter's machine byte order. With a 36-char id, the header is 4 +
            // 72 + 16 + 1 + 8 = 101 bytes, leaving 8083 for data.
            byte[] buffer = new byte[PacketBase.PacketBodyLength];
            int startIndex = 0;
            //ContextId Length
            byte[] contextIdBytes = Encoding.Unicode.GetBytes(ID);
            PacketBase.AppendBytes(BitConverter.GetBytes(contextIdBytes.Length), buffer, ref startIndex);
            //ContextId
            PacketBase.AppendBytes(contextIdBytes, buffer, ref startIndex);
            PacketBase.AppendBytes(BitConverter.GetBytes(Token), buffer, ref startIndex);
            PacketBase.AppendBytes(BitConverter.GetBytes(PackageIndex), buffer, ref startIndex);
            PacketBase.AppendBytes(BitConverter.GetBytes(PackageTotalCount), buffer, ref startIndex);
            PacketBase.AppendBytes(BitConverter.GetBytes(Offset), buffer, ref startIndex);
            // Type is cast to a single byte, so only enum values from 0 to 255 survive the round
            // trip.
            PacketBase.AppendBytes(new[] { (byte)Type }, buffer, ref startIndex);
            PacketBase.AppendBytes(BitConverter.GetBytes(TotalDataLength), buffer, ref startIndex);
            // The reader uses this prefix, not TotalDataLength, to know how many data bytes
            // follow.
            PacketBase.AppendBytes(BitConverter.GetBytes(Data.Length), buffer, ref startIndex);
            PacketBase.AppendBytes(Data, buffer, ref startIndex);
            return buffer;
        }

        public static SMSImageMessage FromBytes(byte[] arrByte)
        {
            int startIndex = 0;
            //ContextId
            int length = CheckLength(arrByte, startIndex + 4, BitConverter.ToInt32(arrByte, startIndex));
            startIndex += 4;
            string contextId = Encoding.Unicode.GetString(arrByte, startIndex, length);
            startIndex += length;

            // The next four int32 fields are read with no length check; BitConverter throws if
            // fewer than 4 bytes remain.
            int token = BitConverter.ToInt32(arrByte, startIndex);
            startIndex += 4;
            int packageIndex = BitConverter.ToInt32(arrByte, startIndex);
            startIndex += 4;
            int packageTotalCount = BitConverter.ToInt32(arrByte, startIndex);
            startIndex += 4;
            int offset = BitConverter.ToInt32(arrByte, startIndex);
            startIndex += 4;
            // The type byte is cast back to SMSImageMessageType and handed to the constructor,
            // which passes it through Conditions.CheckEnum.
            byte type = arrByte[startIndex];
            startIndex += 1;
            int totalDataLength = BitConverter.ToInt32(arrByte, startIndex);
            startIndex += 4;
            // The data length prefix sits 4 + idLength + 21 bytes in: 16 for the four ints, 1 for
            // the type and 4 for the total size. Example: a 36-char id puts it at 4 + 72 + 21 =
            // 97.
            length = CheckLength(arrByte, startIndex + 4, BitConverter.ToInt32(arrByte, startIndex));
            startIndex += 4;
            //真图片数据
            byte[] data = new byte[length];
            Array.Copy(arrByte, startIndex, data, 0, length);
            return new SMSImageMessage(contextId: contextId, token: token, type: (SMSImageMessageType)type, packageIndex: packageIndex, packageTotalCount: packageTotalCount, offset: offset, totalDataLength: totalDataLength, data: data);
        }

        /// <summary>
        /// Same bounds rule as in FileDataMessage: a negative length, or one longer than the bytes
        /// left from startIndex, throws ArgumentOutOfRangeException.
        /// </summary>
        private static int CheckLength(byte[] arrByte, int startIndex, int length)
        {
            if (length < 0 || startIndex > arrByte.Length || length > arrByte.Length - startIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            return length;
        }
    }
}
