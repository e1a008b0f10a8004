/*
 * Compresses with SharpCompress's LZMA encoder and stores the five LZMA property bytes ahead of
 * the encoded data, since the decoder needs them. Decompress first tries that layout; if decoding
 * throws or yields fewer than originalSize bytes, it retries the whole input as a raw Deflate
 * stream and throws InvalidDataException if that is also short.
 */
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;
using Ton.Core.Format;

namespace Ton.Core.Compression;

/// <summary>
/// LZMA compression algorithm using SharpCompress.
/// </summary>
public sealed class LzmaAlgorithm : ICompressionAlgorithm
{
    /// <summary>
    /// Clamped to 64 KB–128 MB and rounded up to a power of two at compress time: the 4 MB default
    /// stays, while 5,000,000 becomes 8,388,608.
    /// </summary>
    public int DictionarySize { get; init; } = 4 * 1024 * 1024;

    public CompressionMethod Method => CompressionMethod.Lzma;

    public byte[] Compress(ReadOnlySpan<byte> data, int level)
    {
        // Dictionary size must be a power of 2
        int dictSize = NextPow2(Math.Clamp(DictionarySize, 64 * 1024, 128 * 1024 * 1024));

        // Level 9 gives 24 + 45 = 69; level 0 gives 24, raised to 32; any level of 21 or more
        // reaches the 128 ceiling.
        int numFastBytes = Math.Clamp(24 + level * 5, 32, 128);

        var lzmaProps = new LzmaEncoderProperties(
            eos: false,
            dictionary: dictSize,
            numFastBytes: numFastBytes);

        using var output = new MemoryStream();
        byte[] properties;
        using (var lzmaStream = new LzmaStream(lzmaProps, false, output))
        {
            if (data.Length > 0)
            {
                var buffer = data.ToArray();
                lzmaStream.Write(buffer, 0, buffer.Length);
            }

            // The properties are copied while the stream is still open, before the using block
            // disposes it.
            properties = (byte[])lzmaStream.Properties.Clone();
        }

        var compressedPayload = output.ToArray();
        // If the output already starts with the same five property bytes it is returned as is, so
        // the prefix is not written twice; otherwise the properties are prepended below.
        if (compressedPayload.Length >= 5 &&
            compressedPayload.AsSpan(0, 5).SequenceEqual((ReadOnlySpan<byte>)properties))
        {
            return compressedPayload;
        }

        // Prepend properties so decompression can reconstruct the stream.
        var result = new byte[properties.Length + compressedPayload.Length];
        properties.AsSpan().CopyTo(result);
        compressedPayload.AsSpan().CopyTo(result.AsSpan(properties.Length));
        return result;
    }

    public byte[] Decompress(ReadOnlySpan<byte> compressed, int originalSize)
    {
        if (compressed.Length >= 5)
        {
            try
            {
                var properties = compressed.Slice(0, 5).ToArray();
                long payloadLength = compressed.Length - 5;
                using var input = new MemoryStream(compressed.Slice(5).ToArray(), writable: false);
                // The payload length and expected size are passed to the decoder so it knows where
                // both input and output end.
                using var lzmaStream = new LzmaStream(properties, input, payloadLength, originalSize, null, false);

                var result = new byte[originalSize];
                int offsetForProps = 0;
                while (offsetForProps < originalSize)
                {
                    int readForProps = lzmaStream.Read(result, offsetForProps, originalSize - offsetForProps);
                    if (readForProps <= 0)
                    {
                        break;
                    }

                    offsetForProps += readForProps;
                }

                // Only a complete result is returned here; a short read falls through to the
                // Deflate path.
                if (offsetForProps == originalSize)
                {
                    return result;
                }
            }
            catch
            {
                // Fall through to full-payload format.
            }
        }

        // Data that could not be decoded as LZMA is treated as a raw Deflate stream; short output
        // is reported as corrupt.
        using var inputStream = new MemoryStream(compressed.ToArray());
        // The fallback decodes the entire input, property bytes included, as Deflate.
        using var deflateStream = new System.IO.Compression.DeflateStream(inputStream, System.IO.Compression.CompressionMode.Decompress);
        var resultBuffer = new byte[originalSize];
        int offset = 0;
        while (offset < originalSize)
        {
            int read = deflateStream.Read(resultBuffer, offset, originalSize - offset);
            if (read == 0)
                break;
            offset += read;
        }

        if (offset != originalSize)
            throw new InvalidDataException($"LZMA decompressed {offset} bytes, expected {originalSize}.");
        return resultBuffer;
    }

    /// <summary>
    /// Rounds up to a power of two by smearing the highest set bit rightward: 100,000 becomes
    /// 99,999, then 131,071, then 131,072; an exact power such as 65,536 stays unchanged, and
    /// Math.Max keeps the result at least 64 KB.
    /// </summary>
    private static int NextPow2(int v)
    {
        v--;
        v |= v >> 1;
        v |= v >> 2;
        v |= v >> 4;
        v |= v >> 8;
        v |= v >> 16;
        return Math.Max(v + 1, 65536);
    }
}
