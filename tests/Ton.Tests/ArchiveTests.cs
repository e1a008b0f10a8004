/*
 * Round-trip and option tests for the archive writer and reader, built on TempTree, which fills a
 * fresh temporary folder with a fixed-seed mix of text, source code, random bytes, an empty file
 * and a small PNG. Each test archives the data folder through Create, usually with the Zstd
 * settings from Fast, then reads flags from the header, inspects the listed entries, or hands the
 * archive to AssertRoundTrip. AssertRoundTrip extracts, previews and deep-verifies the archive
 * against the source files. Archives and extraction folders are written beside the data folder
 * under the same root, so Dispose removes them together with the inputs.
 */
using System.IO.Compression;
using System.Text;
using Ton.Core.Archive;
using Ton.Core.Format;
using Ton.Core.Preprocessing.Lexicon;

namespace Ton.Tests;

/// <summary>A folder of mixed files, deleted after the test.</summary>
public sealed class TempTree : IDisposable
{
    /// <summary>
    /// Each TempTree gets its own new folder under the system temp directory, so two instances
    /// never share files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("ton-tests-").FullName;
    /// <summary>
    /// Only this subfolder is archived; archives and extraction folders go beside it in Root, so
    /// they never end up among the inputs.
    /// </summary>
    public string Data => Path.Combine(Root, "data");

    public TempTree()
    {
        Directory.CreateDirectory(Path.Combine(Data, "sub"));
        // A fixed seed makes the words and the random blob the same on every run, so the sizes
        // that tests check stay stable.
        var rnd = new Random(7);
        string[] words = ["archive", "compression", "lexicon", "dictionary", "function", "variable", "namespace"];
        var text = new StringBuilder();
        // 1500 lines of ten words drawn from a seven-word list give large, very repetitive text.
        for (int i = 0; i < 1500; i++)
            text.AppendLine(string.Join(' ', Enumerable.Range(0, 10).Select(_ => words[rnd.Next(words.Length)])));
        File.WriteAllText(Path.Combine(Data, "readme.txt"), text.ToString());
        File.WriteAllText(Path.Combine(Data, "sub", "code.cs"), string.Concat(Enumerable.Repeat("public int Bar() { return 42; }\n", 300)));
        // 90,000 random bytes barely compress; the CLI listing shows this file as 87.9 KB (90,000
        // / 1024 = 87.89).
        var blob = new byte[90_000];
        rnd.NextBytes(blob);
        File.WriteAllBytes(Path.Combine(Data, "blob.bin"), blob);
        // A zero-length file covers the case of an entry with no blocks.
        File.WriteAllBytes(Path.Combine(Data, "empty.dat"), []);
        File.WriteAllBytes(Path.Combine(Data, "pic.png"), Png(withText: true));
    }

    /// <summary>
    /// Tests pass forward-slash paths; they are turned into the host separator before joining.
    /// </summary>
    public string DataPath(string rel) => Path.Combine(Data, rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>A small valid RGB PNG; with a tEXt chunk that metadata stripping removes.</summary>
    public static byte[] Png(bool withText)
    {
        // Builds one PNG chunk: a four-byte length, the type, the data, then a CRC over type and
        // data only, as PNG requires.
        static byte[] Chunk(string type, byte[] data)
        {
            var t = Encoding.ASCII.GetBytes(type);
            var ms = new MemoryStream();
            // PNG stores the length and the CRC big-endian, so the value is byte-reversed before
            // BitConverter lays out its bytes.
            ms.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(data.Length)));
            ms.Write(t);
            ms.Write(data);
            var crc = Crc32(t.Concat(data).ToArray());
            ms.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(crc)));
            return ms.ToArray();
        }

        static int Crc32(byte[] bytes)
        {
            // Reflected CRC-32: start at all ones, shift one bit at a time with the reversed
            // polynomial, and invert the result at the end.
            uint c = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return (int)~c;
        }

        var raw = new MemoryStream();
        // Each of the 32 rows is a filter byte of 0 (no filter) followed by 32 RGB pixels, so 97
        // bytes per row and 3104 bytes in all.
        for (int y = 0; y < 32; y++)
        {
            raw.WriteByte(0);
            for (int x = 0; x < 32; x++)
                raw.Write([(byte)(x * 8), (byte)(y * 8), (byte)(x ^ y)]);
        }
        var z = new MemoryStream();
        // The using block must end before z is read, because the zlib stream writes its final
        // bytes on dispose; leaveOpen keeps z usable afterwards.
        using (var zl = new ZLibStream(z, CompressionLevel.Fastest, leaveOpen: true))
            zl.Write(raw.ToArray());
        // IHDR data: width 32 and height 32 as big-endian ints, bit depth 8, colour type 2 (RGB),
        // then compression, filter and interlace all 0.
        var ihdr = new byte[] { 0, 0, 0, 32, 0, 0, 0, 32, 8, 2, 0, 0, 0 };
        var png = new MemoryStream();
        // The fixed eight-byte PNG file signature.
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        png.Write(Chunk("IHDR", ihdr));
        // A tEXt chunk holds a keyword, a NUL byte and the text.
        if (withText)
            png.Write(Chunk("tEXt", Encoding.ASCII.GetBytes("Comment\0made by a camera")));
        png.Write(Chunk("IDAT", z.ToArray()));
        png.Write(Chunk("IEND", []));
        return png.ToArray();
    }

    public void Dispose()
    {
        // Any delete error is ignored, so cleanup never fails a test.
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own TempTree and may add or
/// delete files in it freely.
/// </summary>
public class ArchiveTests : IDisposable
{
    private readonly TempTree _tree = new();

    public void Dispose() => _tree.Dispose();

    private string Create(TonCompressOptions options, params string[] inputs)
    {
        // Every call writes the same path, so a second Create in one test replaces the first
        // archive.
        var path = Path.Combine(_tree.Root, "out.ton");
        // Inputs default to the data folder itself, which is why entry paths begin with data/.
        new TonArchiveWriter(options).CreateArchive(path, inputs.Length > 0 ? inputs : [_tree.Data]);
        return path;
    }

    /// <summary>
    /// Zstd at level 3 on two threads keeps tests quick; callers change the returned object before
    /// use.
    /// </summary>
    private static TonCompressOptions Fast() => new() { Method = CompressionMethod.Zstd, Level = 3, Threads = 2 };

    private string Extract(string archive, TonExtractOptions? options = null)
    {
        // A fresh folder per call, so repeated extractions in one test never see each other's
        // files.
        var dir = Path.Combine(_tree.Root, "x" + Guid.NewGuid().ToString("N"));
        new TonArchiveReader(options ?? new TonExtractOptions()).Extract(archive, dir);
        return dir;
    }

    /// <summary>Extraction, preview and deep verify each give back every source file byte for byte.</summary>
    private void AssertRoundTrip(string archive, string? password = null, Func<string, byte[]>? expected = null)
    {
        // Tests whose archive stores transformed bytes pass their own expected-bytes function; by
        // default the source file is the reference.
        expected ??= File.ReadAllBytes;
        var reader = new TonArchiveReader(new TonExtractOptions { Password = password });
        var dir = Extract(archive, new TonExtractOptions { Password = password });
        var sources = Directory.EnumerateFiles(_tree.Data, "*", SearchOption.AllDirectories).ToList();
        // The reserved lexicon key entries are left out because they have no source file; the
        // FilesChecked check at the end still counts them.
        var entries = reader.ListArchive(archive).Where(e => !LexiconConstants.IsReservedRelativePath(e.RelativePath)).ToList();
        // Equal counts catch files missing from the archive or added to it.
        Assert.Equal(sources.Count, entries.Count);
        foreach (var entry in entries)
        {
            // Entry paths are relative to Root and begin with data/, so joining them with Root
            // gives the source file.
            var source = Path.Combine(_tree.Root, entry.RelativePath);
            Assert.Equal(expected(source), File.ReadAllBytes(Path.Combine(dir, entry.RelativePath)));
            // ReadEntryUncompressed decodes an entry without writing to disk and must give the
            // same bytes as extraction.
            Assert.Equal(expected(source), reader.ReadEntryUncompressed(archive, entry));
        }
        // The word key is an internal entry and must not appear among the extracted files.
        Assert.False(File.Exists(Path.Combine(dir, LexiconConstants.WordKeyRelativePath)));
        var report = reader.DeepVerifyArchive(archive);
        // The issue list goes into the failure message, so a failing run shows which entry broke
        // and why.
        Assert.True(report.AllPayloadsOk, string.Join("; ", report.Issues.Select(i => i.RelativePath + ": " + i.Message)));
        // Deep verify covers every listed entry, reserved ones included.
        Assert.Equal(reader.ListArchive(archive).Count, report.FilesChecked);
    }

    /// <summary>
    /// Encrypted archives need the password even to read the header.
    /// </summary>
    private static TonHeader Header(string archive, string? password = null)
        => new TonArchiveReader(new TonExtractOptions { Password = password }).ReadArchiveInfo(archive).header;

    [Fact]
    public void CreateAndExtract_DialogDefaults_RoundTripsMixedFolder()
    {
        var archive = Create(new TonCompressOptions { EnableLexiconPipeline = true, Threads = 2 });
        AssertRoundTrip(archive);
        var entries = new TonArchiveReader(new TonExtractOptions()).ListArchive(archive);
        Assert.Contains(entries, e => e.RelativePath == "data/sub/code.cs");
        // The empty file is stored with zero blocks.
        Assert.Equal(0u, entries.Single(e => e.RelativePath == "data/empty.dat").BlockCount);
    }

    [Theory]
    [InlineData(CompressionMethod.Store)]
    [InlineData(CompressionMethod.Brotli)]
    [InlineData(CompressionMethod.Lzma)]
    [InlineData(CompressionMethod.Ppmd)]
    public void EachMethod_RoundTrips(CompressionMethod method)
    {
        // Each method is tried at level 3 on one thread; Store must round-trip too.
        AssertRoundTrip(Create(new TonCompressOptions { Method = method, Level = 3, Threads = 1 }));
    }

    [Fact]
    public void Encrypted_RoundTripsWithPassword_AndRefusesWithoutOrWrong()
    {
        var o = Fast();
        o.Password = "s3cret";
        var archive = Create(o);
        Assert.True(Header(archive, "s3cret").Flags.HasFlag(TonFlags.Encrypted));
        AssertRoundTrip(archive, "s3cret");
        // Listing without a password throws, while a wrong password makes TestArchive return false
        // instead of throwing.
        Assert.Throws<InvalidOperationException>(() => new TonArchiveReader(new TonExtractOptions()).ListArchive(archive));
        Assert.False(new TonArchiveReader(new TonExtractOptions { Password = "wrong" }).TestArchive(archive));
        // Latin-1 maps each byte to one char, so any plain ASCII run in the archive would show up;
        // not finding the file name readme shows the name is not stored as plain text.
        Assert.DoesNotContain("readme", Encoding.Latin1.GetString(File.ReadAllBytes(archive)));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void Solid_AllEntriesShareOneBlockRange(bool continuous, bool adaptive)
    {
        var o = Fast();
        o.Solid = true;
        o.SolidContinuousStream = continuous;
        o.SolidUseAdaptiveAlgorithms = adaptive;
        // The smallest block size makes the non-continuous layout span several blocks, so the
        // block-count formula below is really exercised.
        o.BlockSize = TonConstants.MinBlockSize;
        o.EnableLexiconPipeline = true;
        var archive = Create(o);
        var header = Header(archive);
        Assert.True(header.Flags.HasFlag(TonFlags.Solid));
        Assert.Equal(continuous, header.Flags.HasFlag(TonFlags.SolidContinuousStream));
        // The lexicon option is on, yet the layer flag is expected to stay off here.
        Assert.False(header.Flags.HasFlag(TonFlags.LexiconLayer));
        var entries = new TonArchiveReader(new TonExtractOptions()).ListArchive(archive);
        // Every entry points at the same offset and block count, which is one shared range.
        Assert.Single(entries.Select(e => (e.BlockOffset, e.BlockCount)).Distinct());
        long total = entries.Sum(e => (long)e.OriginalSize);
        // A continuous stream is one block; otherwise the count is the ceiling of total bytes over
        // block size, for example 250 bytes with a block size of 100 give (250 + 99) / 100 = 3.
        Assert.Equal(continuous ? 1u : (uint)((total + o.BlockSize - 1) / o.BlockSize), entries[0].BlockCount);
        AssertRoundTrip(archive);
    }

    [Fact]
    public void Dedup_RepeatedChunksBecomeReferences()
    {
        var unit = new byte[40_000];
        new Random(3).NextBytes(unit);
        // Twelve copies of the same 40,000 random bytes make 480,000 bytes, of which 440,000 are
        // repeats.
        File.WriteAllBytes(_tree.DataPath("repeat.bin"), Enumerable.Repeat(unit, 12).SelectMany(b => b).ToArray());
        var o = Fast();
        // Store keeps compression out of the comparison, so any size drop comes from dedup.
        o.Method = CompressionMethod.Store;
        // Size of the archive without dedup, taken before the second Create overwrites it.
        long plainSize = new FileInfo(Create(o)).Length;
        o.EnableDedup = true;
        var archive = Create(o);
        Assert.True(Header(archive).Flags.HasFlag(TonFlags.DedupEnabled));
        // At least 100,000 bytes must be saved, well under the 440,000 repeated bytes.
        Assert.True(new FileInfo(archive).Length < plainSize - 100_000);
        AssertRoundTrip(archive);
    }

    [Fact]
    public void WholeFileDedup_IdenticalFilesShareOneBlockRange()
    {
        // A byte-identical copy in another folder.
        File.Copy(_tree.DataPath("blob.bin"), _tree.DataPath("sub/blob-copy.bin"));
        var o = Fast();
        o.EnableWholeFileDedup = true;
        var archive = Create(o);
        var entries = new TonArchiveReader(new TonExtractOptions()).ListArchive(archive);
        var a = entries.Single(e => e.RelativePath == "data/blob.bin");
        var b = entries.Single(e => e.RelativePath == "data/sub/blob-copy.bin");
        // Both entries point at one stored copy.
        Assert.Equal((a.BlockOffset, a.BlockCount), (b.BlockOffset, b.BlockCount));
        AssertRoundTrip(archive);
    }

    [Fact]
    public void TrainedDictionary_IsEmbeddedAndUsed()
    {
        // Twenty small JSON records with the same keys give the dictionary trainer shared
        // material.
        for (int i = 0; i < 20; i++)
            File.WriteAllText(_tree.DataPath($"sub/rec{i}.json"), $"{{\"id\":{i},\"name\":\"record number {i}\",\"kind\":\"sample\",\"tags\":[\"a\",\"b\"]}}");
        var o = Fast();
        o.TrainDictionary = true;
        var archive = Create(o);
        var header = Header(archive);
        Assert.True(header.Flags.HasFlag(TonFlags.DictionaryEmbeded));
        // The trained dictionary is carried in the header.
        Assert.NotEmpty(header.Dictionary);
        AssertRoundTrip(archive);
    }

    [Fact]
    public void StripMetadataAndTimestamps_StoreStrippedBytesWithoutTimes()
    {
        var o = Fast();
        o.StripMetadata = true;
        o.StripTimestamps = true;
        o.EnableNestedDeflateRecompress = true;
        o.EnableLexiconPipeline = true;
        var archive = Create(o);
        var header = Header(archive);
        Assert.True(header.Flags.HasFlag(TonFlags.MetadataStripped));
        Assert.False(header.Flags.HasFlag(TonFlags.LexiconLayer));
        var entries = new TonArchiveReader(new TonExtractOptions()).ListArchive(archive);
        // Stripped timestamps are stored as 0.
        Assert.All(entries, e => Assert.Equal(0, e.ModifiedUtc));
        var png = entries.Single(e => e.RelativePath.EndsWith(".png"));
        // The PNG entry is smaller than the file on disk because its tEXt chunk is removed.
        Assert.True(png.OriginalSize < (ulong)new FileInfo(_tree.DataPath("pic.png")).Length);
        // Extraction gives back the stripped form, so the expected bytes apply the same stripping
        // and, where it succeeds, recompression to each source file; a null from TryRecompress
        // means the stripped bytes stand.
        AssertRoundTrip(archive, expected: p =>
        {
            var data = Ton.Core.Metadata.MetadataStripper.StripMetadata(File.ReadAllBytes(p), p);
            return Ton.Core.Preprocessing.NestedDeflateRecompressor.TryRecompress(p, data) ?? data;
        });
    }

    [Fact]
    public void Split_WritesNumberedPartsThatTheReaderReassembles()
    {
        var o = Fast();
        o.Method = CompressionMethod.Store;
        // With Store, readme.txt (at least 1500 lines of 80 bytes) plus the 90,000-byte blob come
        // to over 210,000 bytes, more than two 100,000-byte parts.
        o.SplitSize = 100_000;
        var archive = Create(o);
        // With splitting, only numbered parts are written and the plain path stays absent.
        Assert.False(File.Exists(archive));
        Assert.True(File.Exists(archive + ".003"));
        // The reader accepts the first part's path as well as the base path that AssertRoundTrip
        // uses.
        Assert.True(new TonArchiveReader(new TonExtractOptions()).TestArchive(archive + ".001"));
        AssertRoundTrip(archive);
    }

    [Fact]
    public void ExcludePatterns_AndNonRecursive_LeaveFilesOut()
    {
        var o = Fast();
        o.ExcludePatterns = ["*.bin", "empty.dat"];
        // Not recursive, so sub/code.cs is skipped; the patterns drop blob.bin and empty.dat.
        o.Recursive = false;
        var archive = Create(o);
        var paths = new TonArchiveReader(new TonExtractOptions()).ListArchive(archive).Select(e => e.RelativePath);
        // Sorted because only the set of names is checked here.
        Assert.Equal(["data/pic.png", "data/readme.txt"], paths.Order());
    }

    [Fact]
    public void AutoMassArchiveHeuristics_GroupsFilesByExtension()
    {
        var o = Fast();
        o.AutoMassArchiveHeuristics = true;
        var paths = new TonArchiveReader(new TonExtractOptions()).ListArchive(Create(o)).Select(e => e.RelativePath);
        // Left unsorted: entries come grouped by extension (.bin, .cs, .dat, .png, .txt), so
        // sub/code.cs falls between blob.bin and empty.dat.
        Assert.Equal(["data/blob.bin", "data/sub/code.cs", "data/empty.dat", "data/pic.png", "data/readme.txt"], paths);
    }

    [Fact]
    public void LexiconLayer_KeysFirst_PreviewDeepVerifyAndPartialExtractRestore()
    {
        // The random blob is removed, leaving only text-like inputs.
        File.Delete(_tree.DataPath("blob.bin"));
        // In Latin-1, é and è are single bytes that are not valid UTF-8, and the layer is still
        // expected to be applied.
        File.WriteAllBytes(_tree.DataPath("sub/latin1.log"),
            Encoding.Latin1.GetBytes(string.Concat(Enumerable.Repeat("café crème namespace dictionary\n", 400))));
        var o = Fast();
        o.EnableLexiconPipeline = true;
        var archive = Create(o);
        Assert.True(Header(archive).Flags.HasFlag(TonFlags.LexiconLayer));
        var reader = new TonArchiveReader(new TonExtractOptions());
        var entries = reader.ListArchive(archive);
        // The two key entries come first in the listing, word key then pattern key.
        Assert.Equal([LexiconConstants.WordKeyRelativePath, LexiconConstants.PatternKeyRelativePath],
            entries.Take(2).Select(e => e.RelativePath));
        var wordKey = reader.ReadEntryUncompressed(archive, entries[0]);
        // The word key is JSON holding the word list.
        Assert.NotEmpty(System.Text.Json.JsonSerializer.Deserialize<LexiconWordListFile>(wordKey)!.Words);
        AssertRoundTrip(archive);

        // Only readme.txt is extracted, and it must still match byte for byte although the key
        // entries are not written out.
        var dir = Extract(archive, new TonExtractOptions { IncludePatterns = ["*.txt"] });
        Assert.Equal(["readme.txt"], Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.Equal(File.ReadAllBytes(_tree.DataPath("readme.txt")), File.ReadAllBytes(Path.Combine(dir, "data", "readme.txt")));
    }

    [Fact]
    public void LexiconLayer_IsDroppedWhenAFileDoesNotRestore()
    {
        // Private-use characters U+F000 to U+F002 already in the input, repeated 50 times.
        var token = Encoding.UTF8.GetBytes("\uF000\uF001\uF002 compression compression compression");
        File.WriteAllBytes(_tree.DataPath("tokens.txt"), Enumerable.Repeat(token, 50).SelectMany(b => b).ToArray());
        var logLines = new List<string>();
        var o = Fast();
        o.EnableLexiconPipeline = true;
        // Log lines are collected so the reason for dropping the layer can be checked.
        o.Log = logLines.Add;
        var archive = Create(o);
        Assert.False(Header(archive).Flags.HasFlag(TonFlags.LexiconLayer));
        Assert.Contains(logLines, l => l.StartsWith("Lexicon layer not used"));
        AssertRoundTrip(archive);
    }

    [Fact]
    public void LexiconLayer_WordTokensStayInThePrivateUseArea()
    {
        // The data folder is emptied so the word file is the only input.
        Directory.Delete(_tree.Data, recursive: true);
        Directory.CreateDirectory(_tree.Data);
        // 2310 distinct 16-character words, each used four times, make a long word list.
        var words = Enumerable.Range(0, 2310).SelectMany(i => Enumerable.Repeat($"w{i:D5}abcdefghij", 4));
        // U+F900 lies just past the end of the BMP private use area (U+E000 to U+F8FF); the layer
        // must still be applied with it in the text.
        File.WriteAllText(_tree.DataPath("words.txt"), "\uF900 " + string.Join(' ', words));
        var o = Fast();
        o.EnableLexiconPipeline = true;
        Assert.True(Header(Create(o)).Flags.HasFlag(TonFlags.LexiconLayer));
    }

    [Fact]
    public void RawBitmapAndWave_RoundTripThroughTheirFilters()
    {
        var bmp = new MemoryStream();
        var bw = new BinaryWriter(bmp);
        bw.Write("BM"u8);
        // BMP file header and BITMAPINFOHEADER fields: file size 54 + 64 * 48 * 3 = 9270, reserved
        // 0, pixel offset 54, header size 40, width 64, height 48.
        foreach (int v in new[] { 54 + 48 * 64 * 3, 0, 54, 40, 64, 48 })
            bw.Write(v);
        bw.Write((short)1);
        bw.Write((short)24);
        // The last six info-header ints (compression, image size, two resolutions, two colour
        // counts) are zero.
        bw.Write(new byte[24]);
        // Rows of 64 * 3 = 192 bytes are already a multiple of four, so no row padding is needed.
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 64; x++)
                bw.Write([(byte)(x * 4), (byte)(y * 5), (byte)(x + y)]);
        File.WriteAllBytes(_tree.DataPath("pic.bmp"), bmp.ToArray());

        var wav = new MemoryStream();
        var ww = new BinaryWriter(wav);
        ww.Write("RIFF"u8);
        // The RIFF size is the 36 header bytes after this field plus the 40,000-byte data chunk.
        ww.Write(36 + 40_000);
        ww.Write("WAVEfmt "u8);
        // BinaryWriter writes little-endian, so 0x10001 packs format 1 (PCM) and 1 channel, and
        // 0x100002 packs block align 2 and 16 bits per sample; between them sit 44100 Hz and 88200
        // bytes per second.
        foreach (int v in new[] { 16, 0x10001, 44100, 88200, 0x100002 })
            ww.Write(v);
        ww.Write("data"u8);
        ww.Write(40_000);
        // 20,000 16-bit samples of a sine wave fill the 40,000-byte data chunk.
        for (int i = 0; i < 20_000; i++)
            ww.Write((short)(8000 * Math.Sin(i / 20.0)));
        File.WriteAllBytes(_tree.DataPath("tone.wav"), wav.ToArray());

        AssertRoundTrip(Create(Fast()));
    }

    [Fact]
    public void DeepVerify_FindsADamagedBlock_AndExtractWarns()
    {
        var archive = Create(Fast());
        var reader = new TonArchiveReader(new TonExtractOptions());
        var entry = reader.ListArchive(archive).Single(e => e.RelativePath == "data/readme.txt");
        var bytes = File.ReadAllBytes(archive);
        // Flips bits in the byte 30 bytes past the start of the readme entry's blocks.
        bytes[(long)entry.BlockOffset + 10 + 20] ^= 0x55;
        File.WriteAllBytes(archive, bytes);
        var report = reader.DeepVerifyArchive(archive);
        // The structure still reads; only the payload check fails, with exactly one issue, naming
        // readme.txt.
        Assert.True(report.StructureOk);
        Assert.False(report.AllPayloadsOk);
        Assert.Equal("data/readme.txt", Assert.Single(report.Issues).RelativePath);
        // Reading the damaged entry throws; ThrowsAny accepts any exception type.
        Assert.ThrowsAny<Exception>(() => reader.ReadEntryUncompressed(archive, entry));
    }

    [Fact]
    public void Reader_RejectsNonArchiveTruncatedAndForeignVersion()
    {
        var archive = Create(Fast());
        var reader = new TonArchiveReader(new TonExtractOptions());
        var junk = Path.Combine(_tree.Root, "junk.ton");
        File.WriteAllText(junk, "not an archive at all, just some text");
        Assert.False(reader.TestArchive(junk));
        var bytes = File.ReadAllBytes(archive);
        // The archive minus its last 40 bytes.
        File.WriteAllBytes(junk, bytes[..(bytes.Length - 40)]);
        Assert.False(reader.TestArchive(junk));
        // Byte 4 set to 9 in an otherwise intact copy; deep verify must report a broken structure.
        bytes[4] = 9;
        File.WriteAllBytes(junk, bytes);
        Assert.False(reader.DeepVerifyArchive(junk).StructureOk);
    }

    [Fact]
    public void Extract_KeepsExistingFilesUnlessOverwrite_AndFlattens()
    {
        var archive = Create(Fast());
        var dir = Path.Combine(_tree.Root, "flat");
        Directory.CreateDirectory(dir);
        // A file already present under a name that flat extraction will write.
        File.WriteAllText(Path.Combine(dir, "code.cs"), "mine");
        // Flat extraction drops folders, so sub/code.cs and readme.txt land directly in dir.
        new TonArchiveReader(new TonExtractOptions { FlatExtract = true }).Extract(archive, dir);
        // Without Overwrite the existing file is kept.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "code.cs")));
        Assert.True(File.Exists(Path.Combine(dir, "readme.txt")));
        new TonArchiveReader(new TonExtractOptions { FlatExtract = true, Overwrite = true }).Extract(archive, dir);
        Assert.Equal(File.ReadAllText(_tree.DataPath("sub/code.cs")), File.ReadAllText(Path.Combine(dir, "code.cs")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DialogCombinations_WithPasswordDictionaryAndDedup_RoundTrip(bool solid)
    {
        // A duplicate file gives whole-file dedup something to share.
        File.Copy(_tree.DataPath("readme.txt"), _tree.DataPath("sub/readme-copy.txt"));
        // Both runs combine password, dictionary, both dedup kinds and lexicon; the solid run also
        // turns on the continuous stream and the maximum-ratio profile.
        var archive = Create(new TonCompressOptions
        {
            Password = "pw", Solid = solid, SolidContinuousStream = solid, TrainDictionary = true, EnableDedup = true,
            EnableWholeFileDedup = true, EnableLexiconPipeline = true, OptimumRamMode = true, Threads = 2,
            StrategyProfile = solid ? ArchiveCompressionStrategyProfile.MaximumRatio : ArchiveCompressionStrategyProfile.Fast
        });
        Assert.True(Header(archive, "pw").Flags.HasFlag(TonFlags.Encrypted));
        AssertRoundTrip(archive, "pw");
    }

    [Fact]
    public void Writer_StopsOnCancellationAndMissingInput()
    {
        var o = Fast();
        // The token is already cancelled; ThrowsAny also accepts derived exception types.
        o.CancellationToken = new CancellationToken(canceled: true);
        Assert.ThrowsAny<OperationCanceledException>(() => Create(o));
        Assert.Throws<FileNotFoundException>(() => Create(Fast(), Path.Combine(_tree.Root, "missing")));
    }

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(12_897_485, "12.3 MB")]
    public void FormatSize_UsesBinaryUnits(long bytes, string text)
    {
        // Binary units: 1536 / 1024 = 1.5 KB and 12,897,485 / 1,048,576 = 12.30, shown as 12.3 MB;
        // below 1024 the value stays in plain bytes.
        Assert.Equal(text, TonArchiveWriter.FormatSize(bytes));
    }
}
