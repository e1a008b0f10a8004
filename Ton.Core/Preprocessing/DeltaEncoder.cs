using System;

namespace Ton.Core.Preprocessing;

/// <summary>
/// Delta encoding for text/code files.
/// Each byte is replaced by the difference from the previous byte.
/// This exposes repeated patterns in natural language and source code,
/// leading to better brotli match discovery (e.g. indentation/alignment patterns).
/// Reversible: cumulative-sum over the transformed bytes.
///
/// Important: only get applied when it actually helps. For code/text the gain
/// is visible; for raw RGB binaries we don't want this (the preprocessor
/// wouldn't even call into here for those file types).
/// </summary>
public static class DeltaEncoder
{
    public static byte[] Encode(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return Array.Empty<byte>();
        var result = new byte[data.Length];
        // The first byte is kept literal and acts as the base for Decode.
        result[0] = data[0];
        for (var i = 1; i < data.Length; i++)
            result[i] = unchecked((byte)(data[i] - data[i - 1]));
        return result;
    }

    public static byte[] Decode(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length == 0) return Array.Empty<byte>();
        var result = new byte[encoded.Length];
        result[0] = encoded[0];
        for (var i = 1; i < encoded.Length; i++)
            result[i] = unchecked((byte)(encoded[i] + result[i - 1]));
        return result;
    }
}
