/*
 * Exercises the codec, chunker and filter rules one by one without the archive writer: PPMd and
 * LZMA round-trip and truncation, FastCDC cut stability under a shift, and which parts metadata
 * stripping and nested-deflate recompression keep or leave alone.
 */
using System.IO.Compression;
using System.Text;
using Ton.Core.Compression;
using Ton.Core.Deduplication;
using Ton.Core.Metadata;
using Ton.Core.Preprocessing;

namespace Ton.Tests;

/// <summary>The codecs, the chunker and the per-file filters that the writer and reader rest on.</summary>
public class CoreRuleTests
{
    /// <summary>Text of random words: compressible, but with contexts that keep growing.</summary>
    private static byte[] Words(int size, int seed)
    {
        var rnd = new Random(seed);
        var text = new StringBuilder(size + 16);
        // Appends a letter and, one time in seven, a space, until long enough; the result is then
        // cut to exactly size bytes.
        while (text.Length < size)
            text.Append((char)('a' + rnd.Next(26))).Append(rnd.Next(7) == 0 ? " " : "");
        return Encoding.ASCII.GetBytes(text.ToString(0, size));
    }

    [Fact]
    public void Ppmd_OddLevel_RoundTripsPastTheAllocatorSize()
    {
        // 3 << 20 is 3,145,728 bytes, compressed at the odd level 3.
        var data = Words(3 << 20, 1);
        var ppmd = new PpmdAlgorithm();
        Assert.Equal(data, ppmd.Decompress(ppmd.Compress(data, 3), data.Length));
    }

    [Fact]
    public void Lzma_PayloadCutShort_IsReportedAsCorrupt()
    {
        var data = Words(200_000, 3);
        var lzma = new LzmaAlgorithm();
        var packed = lzma.Compress(data, 6);
        // Only the first 6 bytes of the packed data reach the decoder.
        Assert.Throws<InvalidDataException>(() => lzma.Decompress(packed.AsSpan(0, 6), data.Length));
    }

    [Fact]
    public void FastCdc_CutsDoNotDependOnWhereTheReadBufferEnds()
    {
        var data = new byte[3_000_000];
        new Random(5).NextBytes(data);
        static List<string> Chunks(byte[] bytes) => new FastCdcChunker().Chunk(new MemoryStream(bytes))
            .Select(c => Convert.ToHexString(ChunkStore.HashChunk(c.Data))).ToList();
        var plain = Chunks(data);
        // 1234 zero bytes placed in front shift every position in the stream.
        var shifted = Chunks(new byte[1234].Concat(data).ToArray());
        // Every chunk after the first must reappear after the shift; only the first may differ,
        // since it holds the start of the stream.
        Assert.Empty(plain.Skip(1).Except(shifted));
    }

    [Fact]
    public void MetadataStripper_KeepsJpegColourSegmentsAndDamagedPngChunks()
    {
        // A JPEG segment is a marker, a two-byte big-endian length that counts itself, then the
        // body; bodies here stay under 254 bytes, so the high length byte is 0.
        static byte[] Segment(byte marker, string body) => [0xFF, marker, 0, (byte)(body.Length + 2), .. Encoding.ASCII.GetBytes(body)];
        byte[] scan = [0xFF, 0xDB, 0, 3, 1, 0xFF, 0xD9];
        byte[] icc = Segment(0xE2, "ICC_PROFILE\0"), adobe = Segment(0xEE, "Adobe");
        byte[] jpeg = [0xFF, 0xD8, .. Segment(0xE1, "Exif\0\0camera"), .. icc, .. Segment(0xFE, "note"), .. adobe, .. scan];
        // The Exif APP1 segment and the comment segment go; the ICC and Adobe segments and the
        // tail stay.
        Assert.Equal([0xFF, 0xD8, .. icc, .. adobe, .. scan], MetadataStripper.StripMetadata(jpeg, "photo.jpg"));

        var png = TempTree.Png(withText: false);
        // Offset 33 lies past the 8-byte signature and the 25-byte IHDR chunk (4 length + 4 type +
        // 13 data + 4 CRC), so this sets the high bit of the IDAT length; the damaged PNG must
        // come back unchanged.
        png[8 + 25] |= 0x80;
        Assert.Equal(png, MetadataStripper.StripMetadata(png, "pic.png"));
    }

    [Fact]
    public void NestedDeflate_LeavesAGzipThatExpandsPastTheCapUnchanged()
    {
        var gz = new MemoryStream();
        using (var z = new GZipStream(gz, CompressionLevel.Fastest, leaveOpen: true))
            z.Write(new byte[NestedDeflateRecompressor.MaxFileBytes + 1]);
        // Null means the file is left as it is.
        Assert.Null(NestedDeflateRecompressor.TryRecompress("disk.img.gz", gz.ToArray()));
    }
}
