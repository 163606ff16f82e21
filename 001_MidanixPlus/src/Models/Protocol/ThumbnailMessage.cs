/*
 * Binary thumbnail reply: context ID, media ID, a one-byte response and the image, each variable
 * part preceded by a 4-byte length. ToBytes writes this into a fixed 8184-byte buffer, and
 * FromBytes reads it back in the same order, checking each length against the bytes left.
 */
using System;

namespace Midanix.Plus.Models.Protocol
{
    // 讓手機下載檔案檔所屬縮圖
    public class ThumbnailMessage : DataMessage
    {
        public ThumbnailMessage(string contextId, string mediaId, PullResponse response, byte[] thumbnail)
            : base(MessageType.Thumbnail)
        {
            ID = contextId;
            MediaId = mediaId;
            Response = Plus.Foundation.Util.Conditions.CheckEnum<PullResponse>(response);
            Thumbnail = thumbnail;
        }

        public string MediaId { get; }

        public PullResponse Response { get; }

        public byte[] Thumbnail { get; }

        public override byte[] ToBytes()
        {
            // The buffer is always 8184 bytes however short the content; the remainder stays zero.
            const int MaxLength = 8184;

            byte[] byteBuffer = new byte[MaxLength];

            int curIndex = 0;

            // Strings are UTF-16 little-endian through Encoding.Unicode, so the prefix counts
            // bytes, not characters: an ID of "ab" gives length 4 followed by 4 bytes.
            byte[] context = System.Text.Encoding.Unicode.GetBytes(ID);
            PacketBase.AppendBytes(BitConverter.GetBytes(context.Length), byteBuffer, ref curIndex);
            PacketBase.AppendBytes(context, byteBuffer, ref curIndex);

            byte[] mediaId = System.Text.Encoding.Unicode.GetBytes(MediaId);
            PacketBase.AppendBytes(BitConverter.GetBytes(mediaId.Length), byteBuffer, ref curIndex);
            PacketBase.AppendBytes(mediaId, byteBuffer, ref curIndex);

            // The response is cast to a single byte, so only its low 8 bits are written.
            PacketBase.AppendBytes(new[] { (byte)Response }, byteBuffer, ref curIndex);
            PacketBase.AppendBytes(BitConverter.GetBytes(Thumbnail.Length), byteBuffer, ref curIndex);
            PacketBase.AppendBytes(Thumbnail, byteBuffer, ref curIndex);

            return byteBuffer;
        }

        public static ThumbnailMessage FromBytes(byte[] arrByte)
        {
            int curIndex = 0;
            int contextLength = BitConverter.ToInt32(arrByte, curIndex);
            curIndex += sizeof(int);
            // The check runs after the offset moves past the prefix, so a length equal to the
            // bytes left is accepted, while a negative one or one beyond them throws.
            if (contextLength < 0 || contextLength > arrByte.Length - curIndex)
            {
                throw new ArgumentException("Invalid context length");
            }
            string context = System.Text.Encoding.Unicode.GetString(arrByte, curIndex, contextLength);
            curIndex += contextLength;

            int mediaIdLength = BitConverter.ToInt32(arrByte, curIndex);
            curIndex += sizeof(int);
            if (mediaIdLength < 0 || mediaIdLength > arrByte.Length - curIndex)
            {
                throw new ArgumentException("Invalid media id length");
            }
            string mediaId = System.Text.Encoding.Unicode.GetString(arrByte, curIndex, mediaIdLength);
            curIndex += mediaIdLength;

            // This byte and the length prefixes are read without their own bounds check, so a
            // too-short array throws from indexing or BitConverter rather than with
            // ArgumentException.
            byte response = arrByte[curIndex];
            curIndex++;

            int thumbnailLength = BitConverter.ToInt32(arrByte, curIndex);
            curIndex += sizeof(int);
            if (thumbnailLength < 0 || thumbnailLength > arrByte.Length - curIndex)
            {
                throw new ArgumentException("Invalid thumbnail length");
            }
            byte[] thumbnail = new byte[thumbnailLength];
            Array.Copy(arrByte, curIndex, thumbnail, 0, thumbnailLength);

            return new ThumbnailMessage(context, mediaId, (PullResponse)response, thumbnail);
        }
    }
}
