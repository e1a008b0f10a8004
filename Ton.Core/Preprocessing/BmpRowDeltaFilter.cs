using System;
using System.Buffers.Binary;

namespace Ton.Core.Preprocessing;

/// <summary>
/// Row-delta filter for uncompressed BMP images (PNG-style per-row filtering).
/// Forward: each row (≥ row 1) is differenced against the previous row.
/// Reverse: prefix-sum rows back to original. Both directions are lossless.
///
/// Heuristics for filtered rows (vs raw pixels):
///   - Skies / gradients become near-zero across the row band
///   - Repeated noise/grain becomes smaller-amplitude across rows
///   - Sharp text edges compress better when most pixels are 0
/// </summary>
internal static class BmpRowDeltaFilter
{
    /// <summary>
    /// Applies row-delta if the input is an uncompressed BMP we can confidently parse.
    /// Returns null if the file isn't a BMP or is unsupported (compressed BI_RLE*,
    /// 16-bit fields, OS/2 headers, etc.) — caller should then fall through to the
    /// pipeline's other strategies.
    /// </summary>
    public static byte[]? TryTransform(ReadOnlySpan<byte> src)
    {
        // 54 bytes is the 14-byte file header plus the 40-byte BITMAPINFOHEADER read below.
        if (src.Length < 54) return null;
        // BMP magic 'BM'
        if (src[0] != (byte)'B' || src[1] != (byte)'M') return null;

        int dataOffset = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(10, 4));
        if (dataOffset <= 0 || dataOffset >= src.Length) return null;

        int dibSize = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(14, 4));
        if (dibSize < 40) return null;             // OS/2 / BITMAPCOREHEADER — unsupported
        // The DIB header must end before the pixel data starts.
        if (14 + dibSize > dataOffset) return null;

        // BITMAPINFOHEADER:
        //   bytes 14..17  biSize
        //   bytes 18..21  biWidth (signed; negative = top-down)
        //   bytes 22..25  biHeight (signed; negative = top-down)
        //   bytes 26..27  biPlanes (must be 1)
        //   bytes 28..29  biBitCount
        //   bytes 30..33  biCompression (must be BI_RGB = 0)
        int width  = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(18, 4));
        int height = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(22, 4));
        // A negative height means a top-down image, which is rejected along with zero sizes.
        if (width <= 0 || height <= 0) return null;            // top-down not supported

        ushort planes = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(26, 2));
        ushort bpp    = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(28, 2));
        uint   comp   = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(30, 4));

        if (planes != 1 || comp != 0) return null;
        if (bpp != 24 && bpp != 32) return null;      // only common raw-RGB variants

        // Rows are padded to a multiple of 4 bytes; width 3 at 24 bpp gives (72+31)/32*4 = 12.
        int stride      = (width * bpp + 31) / 32 * 4;
        long totalBytes = (long)stride * height;
        // The long arithmetic avoids overflow when checking that the whole pixel array is present.
        if (dataOffset + totalBytes > src.Length) return null;

        // Make a writable copy; we mutate the pixel data in place.
        byte[] pixels = src.ToArray();

        // Pixel row 0 (bottom of image) stays literal,
        // pixel rows 1..height-1 become deltas against the row below.
        for (int row = height - 1; row >= 1; row--)
        {
            // Rows go downward, so each delta uses the original previous row, which is overwritten
            // only on the next pass.
            int curRowStart  = dataOffset +  row      * stride;
            int prevRowStart = dataOffset + (row - 1) * stride;
            // Padding bytes are included, so the stride needs no special handling and the
            // transform stays lossless.
            for (int c = 0; c < stride; c++)
                pixels[curRowStart + c] = (byte)(pixels[curRowStart + c] - pixels[prevRowStart + c]);
        }
        // The header is unchanged, so Reverse can parse the same fields back out.
        return pixels;
    }

    /// <summary>
    /// Reverses the row-delta transformation in place.
    /// Pixel rows 1..height-1 get the already restored row above added back.
    /// </summary>
    public static void Reverse(Span<byte> data)
    {
        if (data.Length < 54) return;
        if (data[0] != (byte)'B' || data[1] != (byte)'M') return;

        int dataOffset = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(10, 4));
        int dibSize    = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(14, 4));
        if (dibSize < 40) return;

        int width  = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(18, 4));
        int height = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(22, 4));
        ushort bpp = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(28, 2));

        switch (bpp)
        {
            case 24:
            case 32:
            {
                int stride = (width * bpp + 31) / 32 * 4;
                // Reverse checks less than TryTransform does, so it depends on being called only
                // on that method's output.
                if (dataOffset + (long)stride * height > data.Length) return;
                // Rows must be restored bottom-up, because each one adds back the row below, which
                // has already been restored.
                for (int row = 1; row < height; row++)
                {
                    int curRowStart  = dataOffset +  row      * stride;
                    int prevRowStart = dataOffset + (row - 1) * stride;
                    for (int c = 0; c < stride; c++)
                        data[curRowStart + c] = (byte)(data[curRowStart + c] + data[prevRowStart + c]);
                }
                break;
            }
        }
    }
}
