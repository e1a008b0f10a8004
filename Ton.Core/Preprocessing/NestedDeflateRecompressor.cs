using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Ton.Core.Preprocessing;

/// <summary>
/// Detects already-deflate-compressed files (PNG, .gz, .svgz) and re-encodes
/// the deflate payload using the maximum available compression level.
///
/// PNG layout:
///   8-byte signature
///   then repeated chunks: uint32 BE length, 4-byte ASCII type, length-byte
///   data, 4-byte CRC. Multiple IDAT chunks form one zlib stream.
///
///   We collect all IDAT chunks, concatenate their data, decompress with
///   ZLibStream, recompress with SmallestSize, and rebuild the file with
///   a single IDAT chunk. PNG decoders accept this; the output is smaller
///   if our zlib compress wins.
///
/// CRC for PNG chunks: standard CRC-32 over [type + data] (length is NOT
/// part of the CRC computation per the spec).
/// </summary>
public static class NestedDeflateRecompressor
{
    /// <summary>
    /// Inputs larger than this are not recompressed.
    /// </summary>
    public const int MaxFileBytes = 96 * 1024 * 1024;

    /// <summary>
    /// Each access allocates a new 8-byte array.
    /// </summary>
    private static ReadOnlySpan<byte> PngSignature => new byte[]
        { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// CRC-32 (the IEEE / PKZIP polynomial), 256-entry table.
    /// PNG uses the same polynomial and the same lookup table structure.
    /// </summary>
    private static readonly uint[] CrcTable;
    static NestedDeflateRecompressor()
    {
        CrcTable = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            CrcTable[i] = c;
        }
    }

    /// <summary>
    /// Tries to recompress the payload as a nested deflate stream. Returns the
    /// recompressed bytes if beneficial, or null when the file isn't recognized
    /// or already optimal.
    /// </summary>
    public static byte[]? TryRecompress(string filePath, ReadOnlySpan<byte> data)
    {
        // Caps the input at 96 MiB, since the whole payload is decompressed into memory.
        if (data.Length < 10 || data.Length > MaxFileBytes) return null;
        var lower = Path.GetExtension(filePath).ToLowerInvariant();

        try
        {
            if (lower is ".gz" or ".svgz")
            {
                // This check repeats the length check above.
                if (data.Length < 10) return null;
                // gzip signature: 1F 8B
                if (data[0] != 0x1F || data[1] != 0x8B) return null;
                // Only the first gzip member is used here; the result is kept only if it is
                // smaller.
                return TryRecompressGzip(data);
            }
            // The extension and the signature must both match.
            if (lower is ".png" && data.StartsWith(PngSignature))
            {
                return TryRecompressPng(data);
            }
        }
        catch
        {
            // Any parsing or codec exception falls back to leaving the file unchanged.
            return null;
        }

        return null;
    }

    private static byte[]? TryRecompressGzip(ReadOnlySpan<byte> data)
    {
        // Decompress what's in the file.
        byte[] raw;
        try
        {
            using var compressed = new MemoryStream(data.ToArray(), writable: false);
            using var gz = new GZipStream(compressed, CompressionMode.Decompress);
            using var rawMs = new MemoryStream();
            // The decompressed size is capped like the input, so a small file that expands to
            // gigabytes is left unchanged.
            var chunk = new byte[81920];
            int n;
            while ((n = gz.Read(chunk)) > 0)
            {
                if (rawMs.Length + n > MaxFileBytes) return null;
                rawMs.Write(chunk, 0, n);
            }
            raw = rawMs.ToArray();
            // An empty decompression is treated as unrecognized.
            if (raw.Length == 0) return null;
        }
        catch
        {
            return null;
        }

        // Recompress at max level.
        using var outMs = new MemoryStream();
        // The stream must be disposed before ToArray so the gzip trailer is written.
        using (var gz = new GZipStream(outMs, CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(raw, 0, raw.Length);
        var payload = outMs.ToArray();
        // The original gzip header fields are not carried over.
        return payload.Length < data.Length ? payload : null;
    }

    private static byte[]? TryRecompressPng(ReadOnlySpan<byte> src)
    {
        // Walk PNG chunks. Skip the 8-byte signature.
        var chunks = new System.Collections.Generic.List<(string Type, byte[] Data)>();
        var offset = PngSignature.Length;
        byte[]? ihdrData = null;

        // 12 bytes covers the length, the type and the CRC of a zero-length chunk.
        while (offset + 12 <= src.Length)
        {
            var len = BinaryPrimitives.ReadInt32BigEndian(src.Slice(offset, 4));
            offset += 4;
            // Rejects negative lengths and chunks that run past the end.
            if (len < 0 || offset + 8 + len > src.Length) return null;

            var type = Encoding.ASCII.GetString(src.Slice(offset, 4));
            offset += 4;
            var data = src.Slice(offset, len).ToArray();
            offset += len;

            // Read CRC (we recompute later, but skip past for now).
            if (offset + 4 > src.Length) return null;
            // Old CRCs are not checked; every chunk written out gets a new CRC.
            offset += 4;

            if (type == "IHDR") ihdrData = data;
            chunks.Add((type, data));

            // Anything after IEND is not copied into the rebuilt file.
            if (type == "IEND") break;
        }

        // IHDR always carries 13 bytes of data.
        if (ihdrData == null || ihdrData.Length != 13) return null;
        // Only non-interlaced images (interlace method 0) have the raw size computed below.
        if (ihdrData[12] != 0) return null;

        var width  = BinaryPrimitives.ReadInt32BigEndian(ihdrData.AsSpan(0, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(ihdrData.AsSpan(4, 4));
        if (width <= 0 || height <= 0) return null;

        var bitDepth = ihdrData[8];
        var colorType = ihdrData[9];

        var expectedRawSize = ExpectedPngRawSize(width, height, bitDepth, colorType);
        if (expectedRawSize <= 0) return null;

        // Collect all IDAT data. PNG allows multiple IDAT chunks; concatenated
        // they form one zlib stream.
        var idatStartIdx = chunks.FindIndex(c => c.Type == "IDAT");
        if (idatStartIdx < 0) return null;

        using var idatCombined = new MemoryStream();
        var idatEnd = idatStartIdx;
        for (; idatEnd < chunks.Count && chunks[idatEnd].Type == "IDAT"; idatEnd++)
            idatCombined.Write(chunks[idatEnd].Data, 0, chunks[idatEnd].Data.Length);

        var idatData = idatCombined.ToArray();

        // Decompress.
        byte[] raw;
        try
        {
            using var compressed = new MemoryStream(idatData, writable: false);
            using var z = new ZLibStream(compressed, CompressionMode.Decompress);
            using var rawMs = new MemoryStream(expectedRawSize + 1);
            z.CopyTo(rawMs);
            raw = rawMs.ToArray();
        }
        catch
        {
            return null;
        }

        // A size mismatch means the stream does not match the header, so the file is left alone.
        if (raw.Length != expectedRawSize) return null;

        // Recompress at max level.
        byte[] newIdat;
        try
        {
            using var cs = new MemoryStream();
            // Disposing first flushes the zlib trailer, which includes the Adler-32 checksum.
            using (var z = new ZLibStream(cs, CompressionLevel.SmallestSize, leaveOpen: true))
                z.Write(raw, 0, raw.Length);
            newIdat = cs.ToArray();
        }
        catch
        {
            return null;
        }

        // The new IDAT is kept only if it is strictly smaller than the old one.
        if (newIdat.Length >= idatData.Length) return null;

        // Rebuild: signature + chunks. Replace the IDAT block with one chunk
        // containing the new compressed data; keep everything else verbatim.
        using var output = new MemoryStream();
        output.Write(PngSignature);
        for (var i = 0; i < idatStartIdx; i++)
            WritePngChunk(output, chunks[i].Type, chunks[i].Data);

        WritePngChunk(output, "IDAT", newIdat);

        for (var i = idatEnd; i < chunks.Count; i++)
        {
            // Later IDAT runs would be stale once the first run is replaced, so they are not
            // written.
            if (chunks[i].Type == "IDAT") continue;  // IDAT chunks outside the first run are dropped
            WritePngChunk(output, chunks[i].Type, chunks[i].Data);
        }

        var result = output.ToArray();
        // The whole file is checked again, since chunk framing can cancel a small gain.
        return result.Length < src.Length ? result : null;
    }

    /// <summary>
    /// Returns the expected size of the decompressed PNG image data,
    /// including the per-row filter byte. For grayscale and palette,
    /// each pixel is <c>bitDepth</c> bits; for RGB it's <c>3 * bitDepth</c>; etc.
    /// </summary>
    private static int ExpectedPngRawSize(int width, int height, int bitDepth, byte colorType)
    {
        int bppPerPixel = colorType switch
        {
            0 => bitDepth,                 // grayscale: 1, 2, 4, 8, 16
            2 => 3 * bitDepth,             // RGB
            3 => bitDepth,                 // palette: 1, 2, 4, 8 (palette index)
            4 => 2 * bitDepth,             // grayscale + alpha
            6 => 4 * bitDepth,             // RGBA
            _ => 0,
        };
        // Unknown colour types and bit depths give -1, which the caller rejects.
        if (bppPerPixel <= 0 || bitDepth != 1 && bitDepth != 2 && bitDepth != 4
                                && bitDepth != 8 && bitDepth != 16) return -1;

        var bytesPerRow = width * bppPerPixel;
        // Rows round up to whole bytes: width 5 at 1-bit grayscale gives 1 + 1 = 2 bytes per row.
        var rowWithFilter = 1 + (bytesPerRow + 7) / 8;  // filter byte + pixel bytes
        // Overflow is not checked; a result of zero or less is rejected by the caller.
        return rowWithFilter * height;
    }

    private static void WritePngChunk(Stream s, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> lenBuf = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(lenBuf, data.Length);
        s.Write(lenBuf);

        Span<byte> typeBytes = stackalloc byte[4];
        Encoding.ASCII.GetBytes(type, typeBytes);
        s.Write(typeBytes);

        s.Write(data);

        // CRC over [type + data]
        var crc = 0xFFFFFFFFu;
        crc = Crc32Update(crc, typeBytes);
        crc = Crc32Update(crc, data);
        crc ^= 0xFFFFFFFFu;

        Span<byte> crcBuf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBuf, crc);
        s.Write(crcBuf);
    }

    private static uint Crc32Update(uint crc, ReadOnlySpan<byte> buf)
    {
        foreach (var b in buf)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
