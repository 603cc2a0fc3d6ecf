/*
 * Decodes little-endian integers, floats, flags and fixed-width text from a byte span. Every read
 * advances the public cursor Pos, so fields must be read in their exact wire order, and a read
 * past the end throws from the span indexer.
 */
using System.Text;

namespace IxmeFen.Bridge.Parsing;

/// <summary>Little-endian cursor over a packet body.</summary>
public ref struct ByteReader
{
    private readonly ReadOnlySpan<byte> _data;
    public int Pos;

    public ByteReader(ReadOnlySpan<byte> data) { _data = data; Pos = 0; }

    public int Remaining => _data.Length - Pos;
    public byte U8() => _data[Pos++];
    public sbyte I8() => unchecked((sbyte)U8());
    public bool Bool() => U8() != 0;
    /// <summary>
    /// Low byte first: bytes 0x34, 0x12 give 0x1234.
    /// </summary>
    public ushort U16() { var v = (ushort)(_data[Pos] | (_data[Pos + 1] << 8)); Pos += 2; return v; }
    public short I16() => unchecked((short)U16());
    public uint U32() { var v = (uint)(_data[Pos] | (_data[Pos + 1] << 8) | (_data[Pos + 2] << 16) | (_data[Pos + 3] << 24)); Pos += 4; return v; }
    public int I32() => unchecked((int)U32());
    public float F32() => BitConverter.Int32BitsToSingle(I32());
    public double F64() => BitConverter.Int64BitsToDouble(unchecked((long)U64()));
    /// <summary>
    /// The low 32 bits are read first, which keeps the same little-endian order as U32.
    /// </summary>
    public ulong U64() { ulong lo = U32(); ulong hi = U32(); return lo | (hi << 32); }

    /// <summary>Read a nul-terminated UTF-8 string from a fixed-size buffer.</summary>
    public string FixedString(int length)
    {
        int end = Pos;
        // The scan stops at the span end, even when length reaches past it.
        int limit = Math.Min(Pos + length, _data.Length);
        while (end < limit && _data[end] != 0) end++;
        var s = Encoding.UTF8.GetString(_data.Slice(Pos, end - Pos));
        // Pos always moves by the full width, so bytes after the nul are skipped. For length 4 and
        // bytes 'A', 'B', 0, 'x' the result is "AB" and Pos grows by 4.
        Pos += length;
        return s.Trim();
    }

    public void Skip(int n) => Pos += n;
}
