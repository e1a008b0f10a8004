/*
 * Collapses runs of four or more equal bytes into an escape, the byte value and a 7-bit varint
 * count, and leaves shorter runs as literals. The exception is the escape byte itself, which
 * always uses the escape form. Decode reads any escape followed by at least one byte as a run
 * record, so literal 0xFF bytes and real runs share one format.
 */
namespace Ton.Core.Preprocessing;

/// <summary>
/// Byte-oriented PackBits-style RLE. Runs of 4+ identical bytes encode as
/// (0xFF, byteValue, varint count). Literal 0xFF bytes encode as (0xFF, 0xFF, varint 1).
/// </summary>
public static class RunLengthEncoder
{
    private const byte Escape = 0xFF;
    private const int MinRunLength = 4;
    /// <summary>
    /// Longer runs split into several records, and a count this large still fits in a 4-byte
    /// varint.
    /// </summary>
    private const int MaxRunLength = 0x7F_FFFF;

    public static byte[] Encode(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
            return [];

        using var output = new MemoryStream(data.Length);
        int i = 0;

        while (i < data.Length)
        {
            var start = i;
            var run = data[i];
            while (i < data.Length && data[i] == run && i - start < MaxRunLength)
                i++;

            int runLen = i - start;

            if (runLen >= MinRunLength)
            {
                output.WriteByte(Escape);
                output.WriteByte(run);
                // varint length
                WriteVarInt(output, runLen);
            }
            else
            {
                for (int p = start; p < i; p++)
                {
                    var b = data[p];
                    // A short run of 0xFF bytes emits one three-byte record per byte, not one
                    // record for the whole run.
                    if (b == Escape)
                    {
                        // literal escaped as (0xFF, 0xFF, varint 1)
                        output.WriteByte(Escape);
                        output.WriteByte(Escape);
                        WriteVarInt(output, 1);
                    }
                    else
                    {
                        output.WriteByte(b);
                    }
                }
            }
        }

        return output.ToArray();
    }

    public static byte[] Decode(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length == 0)
            return [];

        using var output = new MemoryStream(encoded.Length);
        int pos = 0;

        while (pos < encoded.Length)
        {
            // A lone 0xFF at the very end has nothing after it and is copied as a literal.
            if (encoded[pos] == Escape && pos + 1 < encoded.Length)
            {
                var value = encoded[pos + 1];
                pos += 2;
                int count = ReadVarInt(encoded, ref pos);
                if (count < 0 || count > MaxRunLength)
                    throw new InvalidDataException("RLE run length out of range.");
                for (int j = 0; j < count; j++)
                    output.WriteByte(value);
            }
            else
            {
                output.WriteByte(encoded[pos++]);
            }
        }

        return output.ToArray();
    }

    /// <summary>
    /// Writes 7 bits per byte, low bits first, and sets the high bit on every byte except the last;
    /// 300 becomes 0xAC 0x02.
    /// </summary>
    private static void WriteVarInt(MemoryStream s, int value)
    {
        while (value >= 128)
        {
            s.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }
        s.WriteByte((byte)value);
    }

    /// <summary>
    /// Stops at the first byte without the high bit, or at the end of the data; a truncated count
    /// returns the bits read so far.
    /// </summary>
    private static int ReadVarInt(ReadOnlySpan<byte> data, ref int pos)
    {
        int result = 0;
        int shift = 0;
        while (pos < data.Length)
        {
            var b = data[pos++];
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                break;
            shift += 7;
        }
        return result;
    }
}
