/*
 * Encodes with SharpCompress's PPMd using properties derived from ModelOrder, AllocatorSize and
 * the level, and prefixes their serialized bytes to the output. Decompress reads the first two
 * bytes back as properties, decodes the rest, and requires exactly originalSize bytes.
 */
using System;
using System.IO;
using SharpCompress.Compressors.PPMd;
using Ton.Core.Format;

namespace Ton.Core.Compression;

/// <summary>
/// PPMd compression algorithm using SharpCompress.
/// Excellent for text and structured data.
/// </summary>
public sealed class PpmdAlgorithm : ICompressionAlgorithm
{
    /// <summary>Allocator memory size in bytes.</summary>
    public int AllocatorSize { get; init; } = 16 * 1024 * 1024; // 16 MB

    /// <summary>Model order (typically 4–16).</summary>
    public int ModelOrder { get; init; } = 8;

    public CompressionMethod Method => CompressionMethod.Ppmd;

    public byte[] Compress(ReadOnlySpan<byte> data, int level)
    {
        // For example, with defaults at level 9: order 8 + 3 = 11, and allocator 16 MB + 4.5 MB,
        // rounded down to 20 MB, since the property bytes hold whole megabytes only.
        int modelOrder = Math.Clamp(ModelOrder + level / 3, 4, 16);
        // The allocator is clamped to 1–64 MB before the low 20 bits are cleared, so level 0 with
        // defaults stays at exactly 16 MB; the model order computed above is clamped to 4–16.
        int allocSize = Math.Clamp(AllocatorSize + (level << 19), 1 << 20, 1 << 26) & ~((1 << 20) - 1);

        var properties = new PpmdProperties(allocSize, modelOrder);

        using var output = new MemoryStream();
        using (var ppmdStream = new PpmdStream(properties, output, true))
        {
            var buffer = data.ToArray();
            if (buffer.Length > 0)
                ppmdStream.Write(buffer, 0, buffer.Length);
        }

        var compressedPayload = output.ToArray();
        // Decompress reads exactly two bytes back as the properties, so this prefix must stay two
        // bytes long.
        var propertyBytes = properties.Properties;
        var result = new byte[propertyBytes.Length + compressedPayload.Length];

        propertyBytes.AsSpan().CopyTo(result);
        compressedPayload.AsSpan().CopyTo(result.AsSpan(propertyBytes.Length));

        return result;
    }

    public byte[] Decompress(ReadOnlySpan<byte> compressed, int originalSize)
    {
        // At least three bytes are required: two property bytes plus at least one payload byte.
        if (compressed.Length < 3)
            throw new InvalidDataException("PPMd payload too short.");

        var properties = new PpmdProperties(compressed.Slice(0, 2).ToArray());
        using var payload = new MemoryStream(compressed.Slice(2).ToArray(), writable: false);
        using var ppmdStream = new PpmdStream(properties, payload, false);

        var result = new byte[originalSize];
        int offset = 0;
        while (offset < originalSize)
        {
            int read = ppmdStream.Read(result, offset, originalSize - offset);
            // A zero read ends the loop on truncated input, leaving the size check below to throw.
            if (read <= 0)
                break;
            offset += read;
        }

        if (offset != originalSize)
            throw new InvalidDataException($"PPMd decompressed {offset} bytes, expected {originalSize}.");

        return result;
    }
}
