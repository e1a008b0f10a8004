/*
 * Replaces each 16-bit PCM sample in the data chunk with its difference from the previous sample,
 * leaving all other bytes intact. Reverse adds the differences back in place. Both locate chunks
 * with FindChunk, and the first sample stays raw as the base for the running sum.
 */
using System.Buffers.Binary;

namespace Ton.Core.Preprocessing;

/// <summary>
/// Reversible 16-bit PCM sample delta on the first 'data' chunk (interleaved multi-channel
/// treated as a single linear stream — adjacent samples usually correlate strongly).
/// </summary>
internal static class WavPcmDeltaFilter
{
    public static byte[]? TryTransform(ReadOnlySpan<byte> src)
    {
        if (src.Length < 44)
            return null;
        if (!src.StartsWith("RIFF"u8))
            return null;
        if (!src[8..].StartsWith("WAVE"u8))
            return null;

        var fmtOff = FindChunk(src, "fmt "u8, 12);
        var dataOff = FindChunk(src, "data"u8, 12);
        if (fmtOff < 0 || dataOff < 0)
            return null;

        // Offsets 8, 10 and 22 in the fmt chunk hold the format tag, the channel count and the
        // bits per sample; only format 1 (PCM) at 16 bits is accepted.
        var audioFmt = BinaryPrimitives.ReadUInt16LittleEndian(src[(fmtOff + 8)..]);
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(src[(fmtOff + 10)..]);
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(src[(fmtOff + 22)..]);
        if (audioFmt != 1 || bits != 16 || channels is < 1 or > 8)
            return null;

        var dataSize = BinaryPrimitives.ReadInt32LittleEndian(src[(dataOff + 4)..]);
        var payloadStart = dataOff + 8;
        // The declared size must fit inside the buffer and cover at least two samples.
        if (dataSize > src.Length - payloadStart || dataSize < 4)
            return null;

        var o = src.ToArray();
        var pcmBytes = o.AsSpan(payloadStart, dataSize);
        // With an odd size, the last byte is left untouched.
        var samples = dataSize / 2;
        var prev = BinaryPrimitives.ReadInt16LittleEndian(pcmBytes);

        for (var i = 1; i < samples; i++)
        {
            var idx = i * 2;
            var curr = BinaryPrimitives.ReadInt16LittleEndian(pcmBytes[idx..]);
            // The subtraction wraps in 16 bits: 32767 after -32768 stores -1, and the wrapping add
            // in Reverse turns that back into 32767.
            BinaryPrimitives.WriteInt16LittleEndian(pcmBytes[idx..], (short)(curr - prev));
            prev = curr;
        }

        return o;
    }

    /// <summary>
    /// Only the RIFF tag and the data chunk are checked again here; TryTransform leaves the header
    /// bytes alone, so the same chunk is found.
    /// </summary>
    public static void Reverse(Span<byte> data)
    {
        if (data.Length < 44)
            return;
        if (!data.StartsWith("RIFF"u8))
            return;

        var dataOff = FindChunk(data, "data"u8, 12);
        if (dataOff < 0)
            return;

        var dataSize = BinaryPrimitives.ReadInt32LittleEndian(data[(dataOff + 4)..]);
        var payloadStart = dataOff + 8;
        if (payloadStart + dataSize > data.Length || dataSize < 4)
            return;

        var samples = dataSize / 2;
        var pcmBytes = data.Slice(payloadStart, payloadStart + dataSize - payloadStart);
        var prev = BinaryPrimitives.ReadInt16LittleEndian(pcmBytes);

        for (var i = 1; i < samples; i++)
        {
            var idx = i * 2;
            var curr = BinaryPrimitives.ReadInt16LittleEndian(pcmBytes[idx..]);
            // prev holds the sample already rebuilt, so each stored difference is added onto the
            // restored value.
            prev += curr;
            BinaryPrimitives.WriteInt16LittleEndian(pcmBytes[idx..], prev);
        }
    }

    private static int FindChunk(ReadOnlySpan<byte> src, ReadOnlySpan<byte> id, int start)
    {
        var p = start;
        while (p + 8 <= src.Length)
        {
            if (src.Slice(p, 4).SequenceEqual(id))
                return p;
            var size = BinaryPrimitives.ReadInt32LittleEndian(src[(p + 4)..]);
            if (size < 0)
                return -1;
            // Chunk bodies are padded to an even length, hence the extra byte when the size is
            // odd; a negative size ends the search.
            p += 8 + size + (size & 1);
        }

        return -1;
    }
}
