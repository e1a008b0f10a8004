using System;

namespace Ton.Core.Preprocessing;

/// <summary>
/// Byte-grouping reorder for stride-aligned binary data.
///
/// Many binary formats have a fixed-width element layout (e.g. RGB pixels,
/// 4-byte ints, fp floats) where the most-significant bytes of consecutive
/// elements are highly correlated but the least-significant bytes are
/// essentially noise. Truly general compressors (zstd, lz4, brotli) treat
/// the byte stream as one flat sequence and can't exploit this column
/// correlation — they spend most of their budget compressing the noise
/// LSB column.
///
/// This filter regroups bytes at a given stride:
///   input:  [b0, b1, b2, ..., b_{n-1}]
///   output: [b0, b_s, b_2s, ... | b1, b_{s+1}, b_{2s+1}, ... | ...]
///
/// After regrouping, each "column" of bytes is contiguous. Same-column
/// bytes are correlated (sky pixels in BMP MSB column, high exponent
/// bytes in fp32 columns, etc.) so global dictionary-based compressors
/// recover the savings.
///
/// Stride hints by file type:
///   - BMP raw (24bpp):    stride 3   (RGB)
///   - BMP raw (32bpp):    stride 4   (RGBA)
///   - Float32 arrays:     stride 4   (sign+exp+mantissa hi + mantissa lo)
///   - Int32 BE arrays:    stride 4
///   - Audio PCM 16-bit:   stride 2
/// </summary>
public static class ByteGroupReorder
{
    /// <summary>
    /// Reorders bytes with the given stride. Length-preserving; tail bytes
    /// that don't fit a complete stride are appended in their original
    /// position.
    /// </summary>
    public static byte[] Reorder(ReadOnlySpan<byte> data, int stride)
    {
        // A stride of 0 or 1 (or empty input) needs no reordering; a copy is returned so the
        // caller always owns the result.
        if (data.Length == 0 || stride <= 1)
            return data.ToArray();

        var output = new byte[data.Length];
        // For 10 bytes at stride 3 there are 3 elements and 1 tail byte; the output is columns
        // 0,3,6 | 1,4,7 | 2,5,8 | 9.
        int elements = data.Length / stride;

        int writePos = 0;
        for (int s = 0; s < stride; s++)
        {
            for (int e = 0; e < elements; e++)
                output[writePos++] = data[e * stride + s];
        }

        // Tail bytes (last incomplete element) appended verbatim.
        for (int i = elements * stride; i < data.Length; i++)
            output[writePos++] = data[i];

        return output;
    }

    /// <summary>
    /// Inverse of <see cref="Reorder"/>. The decoder must know the stride.
    /// </summary>
    public static byte[] Unreorder(ReadOnlySpan<byte> data, int stride)
    {
        // Must use the same stride as Reorder; a different stride gives wrong bytes without any
        // error.
        if (data.Length == 0 || stride <= 1)
            return data.ToArray();

        var output = new byte[data.Length];
        int elements = data.Length / stride;

        int readPos = 0;
        for (int s = 0; s < stride; s++)
        {
            for (int e = 0; e < elements; e++)
                output[e * stride + s] = data[readPos++];
        }

        // The tail sits at the same end position in both layouts.
        for (int i = elements * stride; i < data.Length; i++)
            output[i] = data[readPos++];

        return output;
    }
}
