/*
 * Checks the wire formats by round trip. Each test builds a message, serializes it to packet bytes
 * or JSON, and parses it back the way the receiving side does. It then compares field by field.
 * The JSON-only tests feed text in the phone's shape and check how enums, numbers and the
 * file-list item types are read.
 */
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Core.Media;
using Midanix.Plus.Models.Protocol;
using Midanix.Plus.Models.SMS;
using Midanix.Plus.Util;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Reads a data message back as SocketChannel does: the header's type picks the parser.
        /// </summary>
        private static DataMessage ReadBack(DataMessage message)
        {
            // ToBytes gives only the body, so a header carrying just the message type is built by
            // hand; DataPacket.FromBytes uses that type to choose the parser.
            return DataPacket.FromBytes(new PacketHeader { MsgType = message.MsgType }, message.ToBytes()).Body;
        }

        [Fact]
        public void FileDataPacketReadsBackWhatWasWritten()
        {
            // BuffLength 3 matches the three data bytes, while Offset and FileLength describe
            // where this chunk sits in a 100-byte file.
            var sent = new FileDataMessage("ctx", "file-1", @"a\b\", "f.txt") { Offset = 16, BuffLength = 3, FileLength = 100, Data = new byte[] { 1, 2, 3 } };
            byte[] bytes = new DataPacket(sent).ToBytes();

            PacketHeader header = PacketHeader.Parse(bytes);
            // The header is parsed from the front of the full packet, and its PacketHeader.Length
            // bytes are skipped so that FromBytes sees only the body.
            var read = (FileDataMessage)DataPacket.FromBytes(header, bytes.Skip(PacketHeader.Length).ToArray()).Body;

            // Offset and FileLength are long, so the expected values are written as 16L and 100L;
            // boxed int 16 would not equal boxed long 16.
            Assert.Equal(new object[] { "ctx", "file-1", @"a\b\", "f.txt", 16L, 3, 100L }, new object[] { read.ID, read.FileID, read.RelativePath, read.FileName, read.Offset, read.BuffLength, read.FileLength });
            Assert.Equal(sent.Data, read.Data);
        }

        [Fact]
        public void ThumbnailReadsBackWhatWasWritten()
        {
            var read = (ThumbnailMessage)ReadBack(new ThumbnailMessage("ctx", "42", PullResponse.NotFound, new byte[] { 9, 8 }));

            Assert.Equal(new object[] { "ctx", "42", PullResponse.NotFound }, new object[] { read.ID, read.MediaId, read.Response });
            Assert.Equal(new byte[] { 9, 8 }, read.Thumbnail);
        }

        [Fact]
        public void SMSImageReadsBackWhatWasWritten()
        {
            var read = (SMSImageMessage)ReadBack(new SMSImageMessage("ctx", 7, SMSImageMessageType.MMSImage, 1, 2, 3, 4, new byte[] { 5, 6 }));

            Assert.Equal(new object[] { "ctx", 7, SMSImageMessageType.MMSImage, 1, 2, 3, 4 }, new object[] { read.ID, read.Token, read.Type, read.PackageIndex, read.PackageTotalCount, read.Offset, read.TotalDataLength });
            Assert.Equal(new byte[] { 5, 6 }, read.Data);
        }

        [Fact]
        public void NotificationReadsBackWhatWasWritten()
        {
            var sent = new NotificationMessage { ID = "ctx", Title = "Mail", Text = "Hello", Icon = new byte[] { 1, 2 } };
            byte[] bytes = new GeneralPacket(sent).ToBytes();

            PacketHeader header = PacketHeader.Parse(bytes);
            // The body is cut to the length the header declares. The GeneralPacket body is UTF-8
            // JSON, which is decoded on the next line.
            var body = GeneralPacket.FromBytes(header, bytes.Skip(PacketHeader.Length).Take(header.BodyLength).ToArray()).Body;
            var read = Encoding.UTF8.GetString(body).FromJson<NotificationMessage>();

            Assert.Equal(new object[] { MessageType.Notification, "ctx", "Mail", "Hello" }, new object[] { header.MsgType, read.ID, read.Title, read.Text });
            Assert.Equal(sent.Icon, read.Icon);
        }

        /// <summary>
        /// The phone's delivery status values: 32 in transit, 64 failed. (Names: Mono misreads
        /// enums of "Midanix+" in attributes.)
        /// </summary>
        [Theory]
        [InlineData(32, "Pending")]
        [InlineData(64, "Failed")]
        public void SmsStatusReadsThePhoneValue(int status, string expected)
        {
            // For 32 this builds {"id":1,"status":32}, and the parsed Status must print as
            // Pending.
            Assert.Equal(expected, ("{\"id\":1,\"status\":" + status + "}").FromJson<SMSMessage>().Status.ToString());
        }

        [Fact]
        public void MediaItemReadsItsFields()
        {
            // Size arrives as a JSON string and duration as a number; the expected 5L shows that
            // Duration is read as a long.
            var read = "{\"id\":\"7\",\"fullpath\":\"/sdcard/a.mp3\",\"size\":\"3\",\"name\":\"a.mp3\",\"album\":\"Trip\",\"duration\":5,\"artist\":\"Ann\"}".FromJson<AudioItem>();

            Assert.Equal(new object[] { "7", "/sdcard/a.mp3", "3", "a.mp3", "Trip", 5L, "Ann" }, new object[] { read.ID, read.FullPath, read.Size, read.Name, read.AlbumName, read.Duration, read.Artist });
        }

        [Fact]
        public void FileListWithFilesAndFoldersRoundTrips()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "folder"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");
            try
            {
                var file = new FileItem(new FileInfo(Path.Combine(dir, "a.txt")));
                // The listed length is set from the real file size, so "abc" gives 3.
                file.Length = file.ActualLength;
                var folder = new DirectoryItem(Path.Combine(dir, "folder"));
                // Two items fit into a single message, and Single also asserts that exactly one
                // message is produced.
                var message = new FileListSplitHelper("ctx", new ItemInfoBase[] { file, folder }, false).GetAllFileListMessage().Single();

                // The JSON round trip must return each entry as its concrete subclass, in the
                // original order.
                var read = Convertor.ToJson(message).FromJson<FileListMessage>().Contents.ToList();

                Assert.IsType<FileItem>(read[0]);
                Assert.IsType<DirectoryItem>(read[1]);
                Assert.Equal(new object[] { file.FileId, "a.txt", file.FullName, 3L, folder.FileId, "folder" },
                    new object[] { read[0].FileId, read[0].Name, read[0].FullName, read[0].Length, read[1].FileId, read[1].Name });
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Only types 1 (file) and 2 (directory) make items; any other list reads as null. (Type
        /// names, not typeof: Mono misreads "Midanix+" in attribute type names.)
        /// </summary>
        [Theory]
        [InlineData(3, null)]
        [InlineData(null, null)]
        public void FileListItemTypeComesFromTheTypeField(int? type, string expected)
        {
            // For type 3 this gives {"id":"ctx","itemList":[{"type":3,"name":"x"}]}; for null the
            // type field is left out.
            string json = "{\"id\":\"ctx\",\"itemList\":[{" + (type == null ? "" : "\"type\":" + type + ",") + "\"name\":\"x\"}]}";

            var read = json.FromJson<FileListMessage>();

            // The ?. turns a message that parses to null into a null name, which is the expected
            // result in both cases.
            Assert.Equal(expected, read?.Contents.Single().GetType().Name);
        }
    }
}
