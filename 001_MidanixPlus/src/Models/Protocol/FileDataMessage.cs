/*
 * Packs one chunk of a file into a fixed-size binary packet body and reads it back. ToBytes writes
 * four length-prefixed UTF-16 strings (the base ID, FileID, RelativePath and FileName), then
 * Offset, BuffLength, FileLength and the chunk bytes. FromBytes reads the same fields in the same
 * order, so the two methods must change together. DataLength tells a sender how many chunk bytes
 * fit after that header.
 */
using Midanix.Plus.Foundation.Util;

using Newtonsoft.Json;
using System;
using System.Text;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FileDataMessage : DataMessage
    {
        public FileDataMessage(string contextId, string fileId, string relativePath, string fileName) : base(MessageType.FileData)
        {
            ID = Conditions.CheckNotNull(contextId);
            FileID = Conditions.CheckNotNull(fileId);
            RelativePath = relativePath;
            FileName = fileName;
        }

        public int DataLength
        {
            get
            {
                // 36 is the fixed part of the header: four int32 length prefixes (16) plus Offset
                // (8), BuffLength (4) and FileLength (8). Each string char costs two UTF-16 bytes.
                // Example: ID "ab", FileID "c", RelativePath "" and FileName "x.txt" give 36 + 8*2
                // = 52, so the data starts at byte 52. All four strings must be non-null here.
                return PacketBase.PacketBodyLength - (36 + ((ID.Length + FileID.Length + RelativePath.Length + FileName.Length) * 2));
            }
        }

        /// <summary>
        /// 当前文件块在当前文件流中的位置
        /// 发送端使用Stream.Position的值
        /// </summary>
        public long Offset { get; set; }

        /// <summary>
        /// 文件块在文件流中的所占的字节数
        /// </summary>
        public int BuffLength { get; set; }

        /// <summary>
        /// 文件流总长度
        /// </summary>
        public long FileLength { get; set; }

        public string FileID { get; set; }

        public string RelativePath { get; set; }

        public string FileName { get; set; }

        public byte[] Data { get; set; }

        public override byte[] ToBytes()
        {
            // The buffer is always PacketBodyLength bytes long, and any unused trailing bytes stay
            // zero.
            byte[] buffer = new byte[PacketBase.PacketBodyLength];
            int startIndex = 0;

            //TransferID Length
            byte[] idBytes = Encoding.Unicode.GetBytes(ID);
            PacketBase.AppendBytes(BitConverter.GetBytes(idBytes.Length), buffer, ref startIndex);

            //TransferID
            PacketBase.AppendBytes(idBytes, buffer, ref startIndex);

            byte[] fileIdBytes = Encoding.Unicode.GetBytes(FileID);
            PacketBase.AppendBytes(BitConverter.GetBytes(fileIdBytes.Length), buffer, ref startIndex);
            PacketBase.AppendBytes(fileIdBytes, buffer, ref startIndex);

            //relativePath Length
            byte[] relativePathBytes = Encoding.Unicode.GetBytes(RelativePath);
            PacketBase.AppendBytes(BitConverter.GetBytes(relativePathBytes.Length), buffer, ref startIndex);

            // The length prefix is written even for an empty string, so the reader sees 0 and
            // skips nothing. A null string has already thrown at GetBytes before this point.
            if (!string.IsNullOrEmpty(RelativePath))
            {
                //relativePath
                PacketBase.AppendBytes(relativePathBytes, buffer, ref startIndex);
            }

            byte[] fileNameBytes = Encoding.Unicode.GetBytes(FileName);
            PacketBase.AppendBytes(BitConverter.GetBytes(fileNameBytes.Length), buffer, ref startIndex);
            if (!string.IsNullOrEmpty(FileName))
            {
                PacketBase.AppendBytes(fileNameBytes, buffer, ref startIndex);
            }

            PacketBase.AppendBytes(BitConverter.GetBytes(Offset), buffer, ref startIndex);
            PacketBase.AppendBytes(BitConverter.GetBytes(BuffLength), buffer, ref startIndex);
            PacketBase.AppendBytes(BitConverter.GetBytes(FileLength), buffer, ref startIndex);
            // Data is appended whole, but the reader copies only BuffLength bytes, so BuffLength
            // must be the count of meaningful bytes in Data.
            PacketBase.AppendBytes(Data, buffer, ref startIndex);
            return buffer;
        }

        public static FileDataMessage FromBytes(byte[] arrByte)
        {
            int startIndex = 0;
            //TransferID Length
            int idLength = CheckLength(arrByte, startIndex + 4, BitConverter.ToInt32(arrByte, startIndex));
            startIndex += 4;

            string id = Encoding.Unicode.GetString(arrByte, startIndex, idLength);
            startIndex += idLength;


            int fileIdLength = CheckLength(arrByte, startIndex + 4, BitConverter.ToInt32(arrByte, startIndex));
            startIndex += 4;
            string fileId = Encoding.Unicode.GetString(arrByte, startIndex, fileIdLength);
            startIndex += fileIdLength;

            int relativePathLength = CheckLength(arrByte, startIndex + 4, BitConverter.ToInt32(arrByte, startIndex));
            startIndex += 4;
            string relativePath = Encoding.Unicode.GetString(arrByte, startIndex, relativePathLength);
            startIndex += relativePathLength;

            int fileNameLength = CheckLength(arrByte, startIndex + 4, BitConverter.ToInt32(arrByte, startIndex));
            startIndex += 4;
            string fileName = Encoding.Unicode.GetString(arrByte, startIndex, fileNameLength);
            startIndex += fileNameLength;



            //Data Offset
            long offset = BitConverter.ToInt64(arrByte, startIndex);
            startIndex += 8;

            //Data Length
            int dataLength = BitConverter.ToInt32(arrByte, startIndex);
            startIndex += 4;

            long fileLength = BitConverter.ToInt64(arrByte, startIndex);
            startIndex += 8;

            // Only the data length is checked. The copy then takes exactly that many bytes, and
            // the rest of the packet is ignored.
            CheckLength(arrByte, startIndex, dataLength);
            byte[] data = new byte[dataLength];

            Array.Copy(arrByte, startIndex, data, 0, dataLength);
            return new FileDataMessage(id, fileId, relativePath, fileName)
            {
                Data = data,
                BuffLength = dataLength,
                Offset = offset,
                FileLength = fileLength
            };
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException unless length is non-negative and fits in the bytes
        /// from startIndex on. It compares against arrByte.Length - startIndex instead of adding,
        /// so a huge length cannot wrap around. Example: with 10 bytes, startIndex 4 and length 8,
        /// the check fails because 8 &gt; 6.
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
