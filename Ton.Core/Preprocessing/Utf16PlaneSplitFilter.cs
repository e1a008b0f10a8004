/*
 * Detects a UTF-16 byte order mark and rewrites the body as two planes: every low byte first, then
 * every high byte. Merge rebuilds the mark and the byte interleaving from the meta flags, so it
 * relies on receiving exactly what TrySplit produced.
 */
namespace Ton.Core.Preprocessing;

/// <summary>
/// Byte-plane (interleave) split for UTF-16 text with a BOM:
/// splitting high/low bytes typically helps English UTF-16.
/// meta bit0: little-endian source layout; bit1: UTF-32 LE BOM (FF FE 00 00) was present.
/// Leading BOM bytes are stripped from the split stream and restored from meta on merge.
/// </summary>
internal static class Utf16PlaneSplitFilter
{
    public static bool TrySplit(ReadOnlySpan<byte> src, out byte[] transformed, out byte utf16Meta)
    {
        transformed = [];
        utf16Meta = 0;
        if (src.Length < 4)
            return false;

        var utf16Le = src[0] == 0xFF && src[1] == 0xFE;
        var utf16Be = src[0] == 0xFE && src[1] == 0xFF;
        if (!utf16Le && !utf16Be)
            return false;

        int bomLen = 2;
        var hadUtf32Bom = false;
        // The FF FE 00 00 prefix counts as a 4-byte mark only on little-endian input; meta bit 1
        // brings the two zero bytes back on merge.
        if (utf16Le && src.Length >= 4 && src[2] == 0 && src[3] == 0)
        {
            bomLen = 4;
            hadUtf32Bom = true;
        }

        var body = src.Length - bomLen;
        // A body that is empty or of odd length can't be split into whole code units, so the
        // filter declines.
        if (body < 2 || (body & 1) != 0)
            return false;

        var halfChars = body / 2;
        var o = new byte[body];

        // For example, FF FE 41 00 42 00 has body 41 00 42 00 and yields 41 42 00 00.
        if (utf16Le)
        {
            for (var i = 0; i < halfChars; i++)
            {
                o[i] = src[bomLen + i * 2];
                o[halfChars + i] = src[bomLen + i * 2 + 1];
            }
        }
        else
        {
            for (var i = 0; i < halfChars; i++)
            {
                // In big-endian input the low byte is the second of each pair, so low bytes still
                // come first in the output.
                o[i] = src[bomLen + i * 2 + 1];
                o[halfChars + i] = src[bomLen + i * 2];
            }
        }

        transformed = o;

        if (utf16Le)
            utf16Meta |= 1;
        if (hadUtf32Bom)
            utf16Meta |= 2;

        return true;
    }

    public static byte[] Merge(ReadOnlySpan<byte> splitBody, bool littleEndian, bool hadUtf32Bom)
    {
        // Input that TrySplit never produces is returned unchanged, with no mark added.
        if (splitBody.Length < 2 || (splitBody.Length & 1) != 0)
            return splitBody.ToArray();

        var halfChars = splitBody.Length / 2;
        var p0 = splitBody[..halfChars];
        var p1 = splitBody[halfChars..];

        var prefix = hadUtf32Bom ? 4 : 2;
        var o = new byte[prefix + halfChars * 2];

        if (littleEndian)
        {
            o[0] = 0xFF;
            o[1] = 0xFE;
            if (hadUtf32Bom)
            {
                o[2] = 0;
                o[3] = 0;
            }
        }
        else
        {
            o[0] = 0xFE;
            o[1] = 0xFF;
        }

        var dst = prefix;
        for (var i = 0; i < halfChars; i++)
        {
            if (littleEndian)
            {
                o[dst + i * 2] = p0[i];
                o[dst + i * 2 + 1] = p1[i];
            }
            else
            {
                o[dst + i * 2] = p1[i];
                o[dst + i * 2 + 1] = p0[i];
            }
        }

        return o;
    }
}
