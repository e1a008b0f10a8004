using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ton.Core.Metadata;

/// <summary>
/// Strips non-essential metadata from supported file formats before archival.
/// </summary>
public static class MetadataStripper
{
    /// <summary>
    /// Automatically detects and strips unnecessary metadata from the buffer directly.
    /// </summary>
    public static byte[] StripMetadata(ReadOnlySpan<byte> data, string filePath)
    {
        // Only the extension picks the format; a JPEG renamed to another extension is copied
        // through unchanged.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        return ext switch
        {
            ".jpg" or ".jpeg" => StripJpegExif(data),
            ".png" => StripPngMetadata(data),
            _ => data.ToArray()
        };
    }

    /// <summary>
    /// Strips EXIF and the other APPn and COM segments from JPEG bytes directly, keeping the colour
    /// segments: the ICC profile (APP2) and Adobe (APP14).
    /// </summary>
    private static byte[] StripJpegExif(ReadOnlySpan<byte> data)
    {
        // Input without the 0xFF 0xD8 start-of-image marker, or shorter than 4 bytes, is returned
        // as an unchanged copy.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            return data.ToArray();

        using var output = new MemoryStream();
        output.Write(data.Slice(0, 2)); // SOI marker

        int offset = 2;
        while (offset + 1 < data.Length)
        {
            // Anything other than a marker byte here means the segment headers have ended, so the
            // rest is copied verbatim.
            if (data[offset] != 0xFF)
            {
                output.Write(data.Slice(offset, data.Length - offset));
                break;
            }

            byte marker = data[offset + 1];

            // APP0–APP15 markers (0xE0–0xEF) and COM marker (0xFE)
            if ((marker >= 0xE0 && marker <= 0xEF || marker == 0xFE) && offset + 3 < data.Length)
            {
                // Big-endian segment length, which counts its own two bytes but not the marker, so
                // skipping 2 + segLen lands on the next marker.
                int segLen = (data[offset + 2] << 8) | data[offset + 3];
                if (marker is 0xE2 or 0xEE)
                    output.Write(data.Slice(offset, Math.Min(2 + segLen, data.Length - offset)));
                offset += 2 + segLen;
                continue;
            }

            // The first marker that is not an APPn or COM segment ends the scan; everything from
            // it onward is kept as is.
            output.Write(data.Slice(offset, data.Length - offset));
            break;
        }

        return output.ToArray();
    }

    /// <summary>
    /// Strips non-essential ancillary chunks from PNG bytes directly.
    /// Preserves: IHDR, PLTE, IDAT, IEND, tRNS, cHRM, gAMA, iCCP, sBIT, sRGB, pHYs.
    /// </summary>
    private static byte[] StripPngMetadata(ReadOnlySpan<byte> data)
    {
        // PNG signature (8 bytes)
        if (data.Length < 8)
            return data.ToArray();

        var essentialTypes = new HashSet<string>
        {
            "IHDR", "PLTE", "IDAT", "IEND", "tRNS",
            "cHRM", "gAMA", "iCCP", "sBIT", "sRGB", "pHYs"
        };

        using var output = new MemoryStream();
        output.Write(data.Slice(0, 8)); // PNG signature

        int offset = 8;
        // Each chunk needs at least 12 bytes: length(4) + type(4) + CRC(4) around its data.
        while (offset + 12 <= data.Length)
        {
            // Big-endian data length; a value of 0x80000000 or more turns negative here.
            int length = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
            string chunkType = Encoding.ASCII.GetString(data.Slice(offset + 4, 4));
            int chunkTotalBytes = 12 + length;

            // A truncated trailing chunk, or one with a damaged (negative) length, is kept raw
            // rather than dropped.
            if (length < 0 || length > data.Length - offset - 12)
            {
                output.Write(data.Slice(offset, data.Length - offset));
                break;
            }

            // Ancillary chunks not in the set, such as text chunks, are skipped whole together
            // with their CRC.
            if (essentialTypes.Contains(chunkType))
            {
                output.Write(data.Slice(offset, chunkTotalBytes));
            }

            offset += chunkTotalBytes;
        }

        return output.ToArray();
    }
}
