/*
 * Wraps the platform Brotli encoder and decoder behind the compression-algorithm interface.
 * Compress encodes the whole span in one call into a worst-case-sized buffer, then flushes until
 * the encoder reports Done. Decompress reads a BrotliStream until it holds exactly the
 * caller-supplied original size, or throws.
 */
using System;
using System.IO;
using System.IO.Compression;
using Ton.Core.Format;

namespace Ton.Core.Compression;

/// <summary>
/// Brotli compression algorithm wrapper.
/// </summary>
public sealed class BrotliAlgorithm : ICompressionAlgorithm
{
    public CompressionMethod Method => CompressionMethod.Brotli;

    /// <summary>
    /// Clamps the compression level to Brotli's range (0–11).
    /// </summary>
    public byte[] Compress(ReadOnlySpan<byte> data, int level)
    {
        int brotliLevel = Math.Clamp(level, 0, 11);
        // WindowBits is read here at compress time and clamped to 10–24, so the default of 22
        // passes through unchanged while an init value of 30 would become 24.
        int windowBits = Math.Clamp(WindowBits, 10, 24);
        
        using var output = new MemoryStream();
        using var encoder = new BrotliEncoder(brotliLevel, windowBits);

        // GetMaxCompressedLength sizes the buffer for the worst case of the whole input, so one
        // Compress call with isFinalBlock set can emit everything; the same buffer is reused by
        // the flush loop below.
        var buffer = new byte[BrotliEncoder.GetMaxCompressedLength(data.Length)].AsSpan();
        var status = encoder.Compress(data, buffer, out _, out int bytesWritten, isFinalBlock: true);
        // A DestinationTooSmall result also copies out whatever was produced before the flush loop
        // drains the rest.
        if (status == System.Buffers.OperationStatus.Done || status == System.Buffers.OperationStatus.DestinationTooSmall)
        {
            output.Write(buffer.Slice(0, bytesWritten));
        }

        // Flush remaining
        do
        {
            // Each pass writes any flushed bytes and repeats until the encoder returns Done.
            status = encoder.Flush(buffer, out bytesWritten);
            if (bytesWritten > 0)
                output.Write(buffer.Slice(0, bytesWritten));
        } while (status != System.Buffers.OperationStatus.Done);

        return output.ToArray();
    }

    public byte[] Decompress(ReadOnlySpan<byte> compressed, int originalSize)
    {
        using var inputStream = new MemoryStream(compressed.ToArray());
        using var brotli = new BrotliStream(inputStream, CompressionMode.Decompress);

        var result = new byte[originalSize];
        int offset = 0;
        while (offset < originalSize)
        {
            int read = brotli.Read(result, offset, originalSize - offset);
            // A zero read ends the loop on a truncated stream instead of spinning; the size check
            // below then reports the shortfall.
            if (read <= 0)
                break;
            offset += read;
        }

        if (offset != originalSize)
            throw new InvalidDataException($"Brotli decompressed {offset} bytes, expected {originalSize}.");
        return result;
    }

    public int WindowBits { get; init; } = 22;
}
