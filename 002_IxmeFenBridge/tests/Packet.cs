using System.Buffers.Binary;
using System.Text;

namespace IxmeFen.Bridge.Tests;

/// <summary>
/// Builds one F1 UDP datagram for a test: the format's header (24 bytes before 2023, 29 after),
/// then a zeroed body whose fields are set at byte offsets counted from the body's start.
/// </summary>
internal sealed class Packet
{
    private readonly byte[] _data;
    private readonly int _header;

    public Packet(int format, int packetId, int bodySize, ulong sessionUid = 7, float sessionTime = 10,
        int gameYear = -1)
    {
        _header = format >= 2023 ? 29 : 24;
        _data = new byte[_header + bodySize];
        BinaryPrimitives.WriteUInt16LittleEndian(_data, (ushort)format);
        int at = 2;
        if (format >= 2023) _data[at++] = (byte)(gameYear >= 0 ? gameYear : format % 100);
        _data[at++] = 1;                    // major version
        _data[at++] = 2;                    // minor version
        _data[at++] = 1;                    // packet version
        _data[at++] = (byte)packetId;
        BinaryPrimitives.WriteUInt64LittleEndian(_data.AsSpan(at), sessionUid);
        BinaryPrimitives.WriteSingleLittleEndian(_data.AsSpan(at + 8), sessionTime);
    }

    public byte[] Bytes => _data;

    public Packet U8(int at, int value) { _data[_header + at] = (byte)value; return this; }
    public Packet U16(int at, int value) { BinaryPrimitives.WriteUInt16LittleEndian(_data.AsSpan(_header + at), (ushort)value); return this; }
    public Packet U32(int at, long value) { BinaryPrimitives.WriteUInt32LittleEndian(_data.AsSpan(_header + at), (uint)value); return this; }
    public Packet F32(int at, float value) { BinaryPrimitives.WriteSingleLittleEndian(_data.AsSpan(_header + at), value); return this; }
    public Packet F64(int at, double value) { BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(_header + at), value); return this; }
    public Packet Text(int at, string value) { Encoding.UTF8.GetBytes(value, _data.AsSpan(_header + at)); return this; }
}
