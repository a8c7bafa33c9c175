/*
 * Checks the packet layer with no link running. Proto builds request packets, which are read back
 * field by field as big-endian 32-bit words, and hand-made reply packets are fed to the header and
 * info-packet parsers. Be and ReadBe write and read those words. Str builds the length-prefixed,
 * zero-padded strings that replies carry. A last test reads a structure from a byte offset with
 * BufferTools.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;
using ArgosAnalyzer;

// ArgosAnalyzer's Proto: request packets out, reply packets in
public class ArgosProtoTests
{
    static byte[] Be(uint v) { return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }
    static uint ReadBe(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
    static byte[] Str(string s)
    {
        // The length word holds the padded length, rounded up to a multiple of four. "TDL-1" has 5
        // characters, so n is 8, and three zero bytes follow the text.
        int n = (s.Length + 3) / 4 * 4;
        return Be((uint)n).Concat(Encoding.ASCII.GetBytes(s)).Concat(new byte[n - s.Length]).ToArray();
    }

    [Fact]
    public void BuildsParamReadRequestAndReadsInfoPacket()
    {
        uint cookie;
        byte[] req = Proto.BuildParamReadRequest(false, "TRS_weight", "VT_R4", out cookie);
        Assert.Equal(Proto.FIO_UDP_MAGIC_NUMBER_ACT, ReadBe(req, 0));
        Assert.Equal(0x500u, ReadBe(req, 4));
        // The cookie comes back through out, so the test can find it in the packet without knowing
        // it beforehand.
        Assert.Equal(cookie, ReadBe(req, 12));
        // flags, table "config", empty type, name
        Assert.Equal(0u, ReadBe(req, 20));
        Assert.Equal("config", Encoding.ASCII.GetString(req, 28, 6));
        Assert.Equal(0u, ReadBe(req, 36));
        // Request strings use the same layout as Str. "config" (6 characters) fills 8 bytes from
        // offset 28, so the empty type's length sits at 36 and the name's length at 40. The
        // 10-character name is padded to 12.
        Assert.Equal(12u, ReadBe(req, 40));
        Assert.Equal("TRS_weight", Encoding.ASCII.GetString(req, 44, 10));

        byte[] payload = Be(0xA9FE0A02).Concat(Be(0x8100000Fu)).Concat(Str("00:1A:2B:3C:4D:5E")).Concat(Str("TDL-1")).Concat(Str("2.1.7")).ToArray();
        byte[] packet = Be(Proto.FIO_UDP_MAGIC_NUMBER_ACT).Concat(Be(0x201)).Concat(Be(0)).Concat(Be(7)).Concat(Be((uint)payload.Length)).Concat(payload).ToArray();
        // The header is parsed from the start of the packet. Its fixed Length is then the offset
        // where the info payload begins.
        var header = new Proto.TFIO_Header(ref packet);
        Assert.True(header.IsValid());
        Assert.False(header.IsLegacy());
        Assert.Equal(Proto.PacketTypes.FIO_PACKET_TYPE_DELIVER_INFO, header.PacketType);
        Assert.Equal(7u, header.Cookie);
        var info = new Proto.TFIO_InfoPacket(ref packet, Proto.TFIO_Header.Length);
        Assert.Equal(0xA9FE0A02u, info.u32IpAddr);
        Assert.Equal("00:1A:2B:3C:4D:5E", info.MacAddress);
        Assert.Equal("TDL-1", info.DeviceName);
        Assert.Equal("2.1.7", info.Version);
        Assert.True(info.IsConnected);
        Assert.True(info.Supports_PW_Protection);
        Assert.True(info.HasWriteAccess);
        Assert.Equal(Proto.SensorTypes.SENSOR_DUAL_CO_CO2, info.SensorType);
    }

    [Fact]
    public void ParamWritesTakeBoxedDoubleBoolAndUnsignedValues()
    {
        byte[] req = Proto.BuildParamWriteRequest(false, "TRS_weight", typeof(double), 0.5, false);
        // A boxed double goes out as a 4-byte single: the length 4, then 0.5 as the IEEE single
        // 0x3F000000.
        Assert.Equal(4u, ReadBe(req, req.Length - 8));
        Assert.Equal(0x3F000000u, ReadBe(req, req.Length - 4));
        req = Proto.BuildParamWriteRequest(false, "Pressure_Manual", typeof(bool), true, false);
        // A bool goes out as the length 1 and one value byte, with no padding after it.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 1 }, req.Skip(req.Length - 5).ToArray());
        req = Proto.BuildParamWriteRequest(false, "Production Time [s]", typeof(uint), 0xFFFFFFF0u, false);
        Assert.Equal(0xFFFFFFF0u, ReadBe(req, req.Length - 4));
    }

    [Fact]
    public void RawDeserializeReadsTheStructureAtTheOffset()
    {
        object value;
        Assert.True(BufferTools.StructConversion.RawDeserialize(new byte[] { 9, 9, 1, 2, 3, 4, 9 }, 2, typeof(int), out value));
        // RawDeserialize reads the int in machine byte order, the same order BitConverter uses.
        // The protocol words above are big-endian.
        Assert.Equal(BitConverter.ToInt32(new byte[] { 1, 2, 3, 4 }, 0), (int)value);
        // From offset 2 only three bytes remain, fewer than the four an int needs, so the read
        // fails.
        Assert.False(BufferTools.StructConversion.RawDeserialize(new byte[] { 9, 9, 1, 2, 3 }, 2, typeof(int), out value));
    }
}
