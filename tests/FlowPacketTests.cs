/*
 * Checks FlowPacket's binary form: a full packet is 51 bytes plus its UTF-8 name, a shorter one is
 * read with a length-prefixed name, input under 38 bytes or with a changed fourth byte gives null,
 * and names are cut at 64 bytes.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BriveVio.Tests
{
    public class FlowPacketTests
    {
        [Fact]
        public void FullFormRoundTripsEveryField()
        {
            // Negative deltas, a sequence near the top of the uint range and a large timestamp
            // check that signed and unsigned fields keep their value.
            var packet = new FlowPacket
            {
                Type = FlowPacketType.MouseMove, Button = 2, DeltaX = -15, DeltaY = -300000, WheelDelta = -120,
                VkCode = 0xA0, Modifiers = 3, ScreenWidth = 1920, ScreenHeight = 1080, TargetX = -5, TargetY = 7,
                Sequence = 0xFFFFFFF0, Timestamp = 638000000000000001, MachineName = "DESK-ü"
            };
            byte[] data = packet.Serialize();
            // "DESK-ü" is 7 bytes in UTF-8, since ü takes two, so the packet must be 58 bytes.
            Assert.Equal(51 + Encoding.UTF8.GetByteCount("DESK-ü"), data.Length);

            FlowPacket back = FlowPacket.Deserialize(data);
            Assert.Equal(
                new object[] { FlowPacketType.MouseMove, (byte)2, -15, -300000, -120, (ushort)0xA0, (ushort)3, 1920, 1080, -5, 7, 0xFFFFFFF0, 638000000000000001, "DESK-ü" },
                new object[] { back.Type, back.Button, back.DeltaX, back.DeltaY, back.WheelDelta, back.VkCode, back.Modifiers, back.ScreenWidth, back.ScreenHeight, back.TargetX, back.TargetY, back.Sequence, back.Timestamp, back.MachineName });
        }

        [Fact]
        public void ShortFormReadsTheNameWithABinaryReader()
        {
            var stream = new MemoryStream();
            // Keeps only the first 38 bytes of a full packet and appends the name as BinaryWriter
            // writes it, with a length prefix.
            stream.Write(new FlowPacket { Type = FlowPacketType.Heartbeat, DeltaX = -1, Sequence = 9 }.Serialize(), 0, 38);
            new BinaryWriter(stream).Write("PC-2");
            // Under 51 bytes, Deserialize is expected to take the short form.
            Assert.True(stream.Length < 51);

            FlowPacket packet = FlowPacket.Deserialize(stream.ToArray());
            Assert.Equal("PC-2", packet.MachineName);
            Assert.Equal(-1, packet.DeltaX);
            // DeltaX comes through, but Sequence, set to 9, reads as 0 in the short form.
            Assert.Equal(0u, packet.Sequence);
        }

        [Fact]
        public void TooShortOrWrongMagicGivesNull()
        {
            byte[] data = new FlowPacket { MachineName = "a" }.Serialize();
            // 37 bytes, one under the shortest accepted form, gives null.
            Assert.Null(FlowPacket.Deserialize(data.Take(37).ToArray()));
            // Changing the fourth byte, part of the packet's magic, must also give null.
            data[3] = (byte)'X';
            Assert.Null(FlowPacket.Deserialize(data));
        }

        [Fact]
        public void NameOver64BytesIsCut()
        {
            byte[] data = new FlowPacket { MachineName = new string('n', 70) }.Serialize();
            // A 70-byte name adds only 64 bytes.
            Assert.Equal(51 + 64, data.Length);
            Assert.Equal(new string('n', 64), FlowPacket.Deserialize(data).MachineName);
        }
    }
}
