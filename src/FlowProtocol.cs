/*
 * Defines the binary packet that machines exchange to share cursor and keyboard input, plus a
 * record of a known peer. FlowPacket.Serialize writes a fixed 51-byte little-endian header
 * followed by a UTF-8 machine name of at most 64 bytes. Deserialize checks the 4-byte magic and
 * reads the same layout back, and also accepts a shorter form of at least 38 bytes whose trailing
 * name, if any, is BinaryReader length-prefixed. Fields unused by a packet type are still sent, so
 * packets with equal name lengths have equal size. Deserialize returns null instead of throwing on
 * short, foreign or malformed input.
 */
using System;
using System.Text;
using System.IO;

namespace BriveVio
{
    // ============================================================
    // Flow Mode Protocol — Packet format for cursor + keyboard sharing
    // ============================================================

    public enum FlowPacketType : byte
    {
        /// <summary>
        /// These byte values go on the wire, so both ends must agree on every number.
        /// </summary>
        None        = 0,
        MouseMove   = 1,
        MouseButton = 2,
        MouseWheel  = 3,
        KeyPress    = 4,
        KeyRelease  = 5,
        Switch      = 6,
        Handshake   = 7,
        Heartbeat   = 8,
        EdgeEnter   = 9,
        Latch       = 10,
        Release     = 11
    }

    public class FlowPacket
    {
        // 4-byte magic header for validation
        public static readonly byte[] MAGIC = { (byte)'C', (byte)'K', (byte)'F', (byte)'L' };

        // Packet fields
        public FlowPacketType Type        { get; set; }
        /// <summary>
        /// Carried as one raw byte; the packet code gives it no meaning of its own.
        /// </summary>
        public byte Button                { get; set; }
        public int DeltaX                 { get; set; }
        public int DeltaY                 { get; set; }
        public int WheelDelta             { get; set; }   // wheel scroll amount
        public ushort VkCode              { get; set; }   // virtual key code for keyboard
        public ushort Modifiers           { get; set; }   // modifier key state
        public string MachineName         { get; set; }   // sender machine name
        public int ScreenWidth            { get; set; }   // sender screen width
        public int ScreenHeight           { get; set; }   // sender screen height
        public int TargetX                { get; set; }
        public int TargetY                { get; set; }
        public uint Sequence              { get; set; }   // packet sequence number
        public long Timestamp             { get; set; }   // UTC ticks

        public FlowPacket()
        {
            // Every new packet, including one built by Deserialize, starts stamped with the
            // current UTC time; a short-format packet keeps this local time because it carries
            // none.
            Timestamp = DateTime.UtcNow.Ticks;
        }

        // Serialize packet to byte array
        public byte[] Serialize()
        {
            // A null MachineName is replaced by this machine's name, so a serialized packet always
            // names a sender.
            byte[] nameBytes = Encoding.UTF8.GetBytes(MachineName ?? Environment.MachineName);
            // Capped at 64 so the length fits the single length byte written below; longer names
            // are cut.
            int nameLen = Math.Min(nameBytes.Length, 64);
            // The fixed part is 51 bytes: magic 4, type and button 2, three ints 12, two ushorts
            // 4, four ints 16, sequence 4, timestamp 8, name length 1. A 10-byte name gives 61.
            int totalLen = 4 + 1 + 1 + 4 + 4 + 4 + 2 + 2 + 4 + 4 + 4 + 4 + 4 + 8 + 1 + nameLen;

            byte[] buf = new byte[totalLen];
            int o = 0;
            Buffer.BlockCopy(MAGIC, 0, buf, o, 4); o += 4;
            buf[o++] = (byte)Type;
            buf[o++] = Button;
            // Integers are written least significant byte first regardless of platform, matching
            // the Read helpers.
            WriteInt32(buf, o, DeltaX); o += 4;
            WriteInt32(buf, o, DeltaY); o += 4;
            WriteInt32(buf, o, WheelDelta); o += 4;
            WriteUInt16(buf, o, VkCode); o += 2;
            WriteUInt16(buf, o, Modifiers); o += 2;
            WriteInt32(buf, o, ScreenWidth); o += 4;
            WriteInt32(buf, o, ScreenHeight); o += 4;
            WriteInt32(buf, o, TargetX); o += 4;
            WriteInt32(buf, o, TargetY); o += 4;
            WriteUInt32(buf, o, Sequence); o += 4;
            WriteInt64(buf, o, Timestamp); o += 8;
            // The length byte comes before the name; a zero-length name writes nothing after it.
            buf[o++] = (byte)nameLen;
            Buffer.BlockCopy(nameBytes, 0, buf, o, nameLen);
            return buf;
        }

        // Deserialize byte array to packet
        public static FlowPacket Deserialize(byte[] data)
        {
            // 38 bytes reaches the end of TargetY, the shortest readable form; null or anything
            // shorter is rejected.
            if (data == null || data.Length < 38)
                return null;

            // Validate magic
            if (data[0] != MAGIC[0] || data[1] != MAGIC[1] ||
                data[2] != MAGIC[2] || data[3] != MAGIC[3])
                return null;

            try
            {
                FlowPacket pkt = new FlowPacket();
                int o = 4;
                // The type byte is cast without a range check, so unknown values come through as
                // undefined enum members.
                pkt.Type = (FlowPacketType)data[o++];
                pkt.Button = data[o++];
                pkt.DeltaX = ReadInt32(data, o); o += 4;
                pkt.DeltaY = ReadInt32(data, o); o += 4;
                pkt.WheelDelta = ReadInt32(data, o); o += 4;
                pkt.VkCode = ReadUInt16(data, o); o += 2;
                pkt.Modifiers = ReadUInt16(data, o); o += 2;
                pkt.ScreenWidth = ReadInt32(data, o); o += 4;
                pkt.ScreenHeight = ReadInt32(data, o); o += 4;
                pkt.TargetX = ReadInt32(data, o); o += 4;
                pkt.TargetY = ReadInt32(data, o); o += 4;

                // Read sequence number and timestamp if available
                if (data.Length >= 51)
                {
                    // 51 bytes or more is read as the full Serialize layout, whose name length
                    // byte sits at offset 50.
                    pkt.Sequence = ReadUInt32(data, o); o += 4;
                    pkt.Timestamp = ReadInt64(data, o); o += 8;
                    // Read machine name
                    int nameLen = data[o++];
                    // A name whose stated length runs past the buffer is skipped, leaving
                    // MachineName null instead of throwing.
                    if (nameLen > 0 && data.Length >= o + nameLen)
                    {
                        pkt.MachineName = Encoding.UTF8.GetString(data, o, nameLen);
                        o += nameLen;
                    }
                }
                else
                {
                    // Shorter format without sequence/timestamp
                    // Read machine name if present
                    if (data.Length > o)
                    {
                        // With 39 to 50 bytes, the tail is parsed as a 7-bit length-prefixed
                        // string; if that parse fails, MachineName stays null but the packet is
                        // still returned.
                        using (MemoryStream ms = new MemoryStream(data, o, data.Length - o))
                        using (BinaryReader br = new BinaryReader(ms))
                        {
                            try { pkt.MachineName = br.ReadString(); }
                            catch { }
                        }
                    }
                }

                return pkt;
            }
            catch
            {
                // Any other read error also becomes null, like the early rejections above.
                return null;
            }
        }

        private static void WriteInt32(byte[] b, int offset, int value)
        {
            // Example: 0x01020304 is stored as 04 03 02 01; negative values keep their
            // two's-complement bytes.
            b[offset]     = (byte)(value);
            b[offset + 1] = (byte)(value >> 8);
            b[offset + 2] = (byte)(value >> 16);
            b[offset + 3] = (byte)(value >> 24);
        }

        private static void WriteUInt32(byte[] b, int offset, uint value)
        {
            b[offset]     = (byte)(value);
            b[offset + 1] = (byte)(value >> 8);
            b[offset + 2] = (byte)(value >> 16);
            b[offset + 3] = (byte)(value >> 24);
        }

        private static void WriteUInt16(byte[] b, int offset, ushort value)
        {
            b[offset]     = (byte)(value);
            b[offset + 1] = (byte)(value >> 8);
        }

        private static void WriteInt64(byte[] b, int offset, long value)
        {
            // The same little-endian order, over eight bytes.
            for (int i = 0; i < 8; i++)
                b[offset + i] = (byte)(value >> (i * 8));
        }

        private static int ReadInt32(byte[] b, int offset)
        {
            // Reassembles the little-endian bytes; the top byte shifted by 24 restores the sign
            // bit, so negative values round-trip.
            return (int)(b[offset] |
                         (b[offset + 1] << 8) |
                         (b[offset + 2] << 16) |
                         (b[offset + 3] << 24));
        }

        private static uint ReadUInt32(byte[] b, int offset)
        {
            return (uint)(b[offset] |
                          (b[offset + 1] << 8) |
                          (b[offset + 2] << 16) |
                          (b[offset + 3] << 24));
        }

        private static ushort ReadUInt16(byte[] b, int offset)
        {
            return (ushort)(b[offset] |
                            (b[offset + 1] << 8));
        }

        private static long ReadInt64(byte[] b, int offset)
        {
            long value = 0;
            // Each byte is widened to long before shifting, so shifts of 32 or more are not cut to
            // an int shift.
            for (int i = 0; i < 8; i++)
                value |= ((long)b[offset + i]) << (i * 8);
            return value;
        }
    }

    /// <summary>
    /// Data-only record of a peer: its name, network endpoint, screen size and the time it was last
    /// heard from.
    /// </summary>
    public class FlowPeerInfo
    {
        public string MachineName { get; set; }
        public System.Net.IPEndPoint EndPoint { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public DateTime LastSeen { get; set; }
    }
}
