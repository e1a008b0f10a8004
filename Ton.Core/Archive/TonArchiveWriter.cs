/*
 * Builds an archive in one forward pass over the output stream. BuildPlan lists the files, and the
 * optional lexicon, dictionary and password steps fill in the header. NonSolidJobs or SolidJobs
 * then produce block jobs lazily, and WriteBlocks compresses them in parallel batches and writes
 * the records in order. Entry offsets, block counts, sizes and hashes are filled in while the jobs
 * are consumed, so the file table can only be written after every block. The header is written
 * first to reserve its place, then rewritten at offset 0 once the checksum and table position are
 * known.
 */
using System.Globalization;
using Ton.Core.Compression;
using Ton.Core.Deduplication;
using Ton.Core.Format;
using Ton.Core.Integrity;
using Ton.Core.Metadata;
using Ton.Core.Preprocessing;
using Ton.Core.Preprocessing.Lexicon;
using Ton.Core.Security;

namespace Ton.Core.Archive;

/// <summary>
/// Creates TON archives: header, data block records, file table (the layout <see cref="TonArchiveReader"/> reads).
/// </summary>
public sealed class TonArchiveWriter
{
    private readonly TonCompressOptions _options;

    public TonArchiveWriter(TonCompressOptions options) => _options = options;

    /// <summary>Human-readable size: "0 B", "512 B", "1.5 KB", "12.3 MB".</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // Below 1024 the count is printed whole, so 1023 gives "1023 B" while 1024 gives "1.0 KB".
        if (bytes < 1024)
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        double value = bytes;
        int unit = 0;
        // Divides by 1024 until the value is under 1024 or the unit is TB. For example, 1536 ends
        // with value 1.5 and unit 1, printed "1.5 KB", while 2^50 bytes stops at TB as "1024.0
        // TB".
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>
    /// One file to store: its disk path, the table entry the writer fills in, and, when the lexicon
    /// layer is used, the transformed bytes stored in place of the file's own.
    /// </summary>
    private sealed class PlanItem
    {
        public required string FullPath { get; init; }
        public required TonFileEntry Entry { get; init; }
        public byte[]? LexiconBytes { get; set; }
    }

    /// <summary>
    /// One block record on its way out. Raw is the input bytes, Prepared the preprocessed block,
    /// and Payload the compressed and possibly encrypted result. A non-null DedupHash turns the
    /// record into a reference to an earlier chunk instead of carrying data.
    /// </summary>
    private sealed class BlockJob
    {
        public required string Path { get; init; }
        public byte[] Raw { get; init; } = [];
        public byte[]? Prepared { get; set; }
        public TonFileEntry? Entry { get; init; }
        public byte[]? DedupHash { get; init; }
        public ChunkStore? Store { get; init; }
        public CompressionMethod Method { get; set; }
        public byte[] Payload { get; set; } = [];
    }

    /// <summary>
    /// Writes the whole archive to outputPath, then splits it into parts when SplitSize is set.
    /// Throws FileNotFoundException when an input is neither a file nor a folder.
    /// </summary>
    public void CreateArchive(string outputPath, IReadOnlyList<string> inputPaths)
    {
        var o = _options;
        var log = o.Log ?? (_ => { });
        var ct = o.CancellationToken;
        var prog = o.Progress;
        int blockSize = Math.Clamp(o.BlockSize, TonConstants.MinBlockSize, TonConstants.MaxBlockSize);

        var plan = BuildPlan(outputPath, inputPaths);
        var files = plan.Select(p => p.FullPath).ToList();
        // Sums only the planned files; the lexicon key entries added later are not counted.
        long totalBytes = plan.Sum(p => new FileInfo(p.FullPath).Length);
        log($"Creating {outputPath}: {plan.Count} file(s), {FormatSize(totalBytes)}");
        // Runs before the header is built, so the header takes o.Method and o.Level as they stand
        // after this call.
        CompressionProfileAnalyzer.ApplyStrategy(o, files, totalBytes, log, ct);

        var header = new TonHeader
        {
            Method = o.Method,
            CompressionLevel = (byte)Math.Clamp(o.Level, 0, 255),
            BlockSize = (uint)blockSize
        };
        // The continuous-stream flag is only set together with Solid. Dedup is flagged only for
        // non-solid archives, matching ReadChunks, which cuts content-defined chunks only outside
        // solid mode.
        if (o.Solid)
            header.Flags |= TonFlags.Solid | (o.SolidContinuousStream ? TonFlags.SolidContinuousStream : 0);
        if (o.EnableDedup && !o.Solid)
            header.Flags |= TonFlags.DedupEnabled;
        if (o.StripMetadata)
            header.Flags |= TonFlags.MetadataStripped;

        var keyEntries = new List<PlanItem>();
        Dictionary<string, byte[]>? lexiconPayloads = null;
        if (o.EnableLexiconPipeline && plan.Count > 0)
        {
            keyEntries = ApplyLexiconLayer(plan, log, ct, prog);
            if (keyEntries.Count > 0)
            {
                header.Flags |= TonFlags.LexiconLayer;
                // Once ApplyLexiconLayer returns key entries, every plan item has LexiconBytes
                // set, which the null-forgiving operator relies on.
                lexiconPayloads = plan.ToDictionary(p => p.FullPath, p => p.LexiconBytes!);
            }
        }

        if (o.TrainDictionary)
        {
            prog?.Report(new ArchiveProgress("Training dictionary…", null, null));
            // The lexicon output is passed along with the paths when the layer is used, since
            // those bytes replace the files' own in the blocks.
            var dict = DictionaryTrainer.TrainDictionary(files, lexiconPayloads);
            if (dict.Length > 0)
            {
                header.Dictionary = dict;
                header.Flags |= TonFlags.DictionaryEmbeded;
                log($"Dictionary trained: {FormatSize(dict.Length)}");
            }
        }

        TonEncryption? encryption = null;
        if (!string.IsNullOrEmpty(o.Password))
        {
            // A new salt for each archive. The salt and verification tag go into the header, and
            // the same TonEncryption then encrypts every block payload and the file table.
            header.Salt = KeyDerivation.GenerateSalt();
            encryption = TonEncryption.FromPassword(o.Password, header.Salt);
            (header.Nonce, header.AuthTag) = encryption.CreateVerificationTag();
            header.Flags |= TonFlags.Encrypted;
        }

        var adaptive = CreateCompressor(header.Dictionary);
        // Key entries come first, so they take the first table slots and, in non-solid mode, the
        // first block records.
        var all = keyEntries.Concat(plan).ToList();
        // OptimumRamMode uses a 4 MiB stream buffer; otherwise the buffer is 4 KiB.
        int bufferSize = o.OptimumRamMode ? 4 * 1024 * 1024 : 4096;
        using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, bufferSize))
        using (var w = new BinaryWriter(fs))
        using (var checksum = HashEngine.CreateIncremental())
        {
            // Written now only to reserve its bytes; the checksum, table offset and table size are
            // filled in by the second write at the end.
            header.WriteTo(w);
            long doneBytes = 0;
            // Reports progress after each written record. The fraction is capped at 1.0 because
            // key entries and lexicon output can make the written raw bytes exceed totalBytes.
            void Written(BlockJob job)
            {
                doneBytes += job.Raw.Length;
                prog?.Report(new ArchiveProgress("Compressing: " + Path.GetFileName(job.Path),
                    totalBytes > 0 ? Math.Min(1.0, doneBytes / (double)totalBytes) : null, null));
            }

            if (o.Solid)
            {
                // Every solid entry points at the first record and shares the total record count,
                // since files run across block boundaries.
                long first = fs.Position;
                uint count;
                if (o.SolidContinuousStream)
                {
                    // Frames for the whole archive are collected in memory and written as one
                    // record. Prepared is preset so Encode does not preprocess it again, and
                    // per-block progress is not reported here.
                    using var frames = new MemoryStream();
                    foreach (var job in SolidJobs(all, blockSize, ct))
                        SolidInnerCodec.WriteFrame(frames, CompressPreprocess.PrepareBlock(job.Raw, job.Path, o));
                    var single = new BlockJob { Path = outputPath, Prepared = frames.ToArray() };
                    WriteBlocks([single], w, checksum, adaptive, encryption, ct, _ => { });
                    count = 1;
                }
                else
                {
                    count = WriteBlocks(SolidJobs(all, blockSize, ct), w, checksum, adaptive, encryption, ct, Written);
                }
                foreach (var item in all)
                {
                    item.Entry.BlockOffset = (ulong)first;
                    item.Entry.BlockCount = count;
                }
            }
            else
            {
                // wholeFiles and links fill up while NonSolidJobs is enumerated, so they are
                // complete only after WriteBlocks returns.
                var wholeFiles = new Dictionary<string, TonFileEntry>();
                var links = new List<(TonFileEntry Copy, TonFileEntry Source)>();
                WriteBlocks(NonSolidJobs(all, wholeFiles, links, blockSize, log, ct), w, checksum, adaptive, encryption, ct, Written);
                // Content-identical files get no records of their own; they reuse the source
                // entry's offset and count, which are final only at this point.
                foreach (var (copy, source) in links)
                {
                    copy.BlockOffset = source.BlockOffset;
                    copy.BlockCount = source.BlockCount;
                }
            }

            // The checksum covers the block record bytes in write order, not the header or the
            // file table.
            header.ArchiveChecksum = checksum.Finalize();
            header.FileTableOffset = (ulong)fs.Position;
            using var table = new MemoryStream();
            using (var tw = new BinaryWriter(table, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                tw.Write((uint)all.Count);
                foreach (var item in all)
                    item.Entry.WriteTo(tw);
            }
            var tableBytes = table.ToArray();
            // The table is compressed with zstd at level 3, then encrypted with the same key as
            // the blocks when a password is set. Its uncompressed length is written in front of
            // it.
            var packed = new ZstdAlgorithm().Compress(tableBytes, 3);
            if (encryption != null)
                packed = encryption.Encrypt(packed);
            w.Write(tableBytes.Length);
            w.Write(packed);
            // Counts the 4-byte length prefix plus the packed bytes.
            header.FileTableCompressedSize = (uint)(4 + packed.Length);
            // Overwrites the first header write in place, which works only if the header encodes
            // to the same length both times.
            fs.Position = 0;
            header.WriteTo(w);
        }

        // Splitting happens after the stream is closed, on the finished file.
        if (o.SplitSize > 0)
            ArchiveSplitter.Split(outputPath, o.SplitSize);
        prog?.Report(new ArchiveProgress("Finished", 1.0, 1.0));
        log($"Archive written: {all.Count} file(s).");
    }

    /// <summary>Files to store, in table order: files as given, folders walked, excluded patterns left out.</summary>
    private List<PlanItem> BuildPlan(string outputPath, IReadOnlyList<string> inputPaths)
    {
        var o = _options;
        // The output path is removed from the list so an archive written inside an input folder
        // does not include itself.
        var outFull = Path.GetFullPath(outputPath);
        var found = new List<(string Full, string Rel)>();
        foreach (var input in inputPaths)
        {
            var full = Path.GetFullPath(input);
            if (File.Exists(full))
            {
                // A file given directly is stored under its bare name. Duplicate names from
                // different inputs all stay in the plan.
                found.Add((full, Path.GetFileName(full)));
            }
            else if (Directory.Exists(full))
            {
                // Trailing separators are trimmed so GetFileName returns the folder's own name,
                // which prefixes every relative path. For example, input "C:\data\" with file
                // "C:\data\sub\a.txt" gives "data/sub/a.txt".
                var root = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var name = Path.GetFileName(root);
                var search = o.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // An ordinal sort keeps the table order the same from run to run, whatever the
                // culture or enumeration order.
                foreach (var f in Directory.EnumerateFiles(root, "*", search).Order(StringComparer.Ordinal))
                    found.Add((f, (name + "/" + Path.GetRelativePath(root, f)).Replace('\\', '/')));
            }
            else
            {
                throw new FileNotFoundException("Input not found: " + input, input);
            }
        }

        // Each exclude pattern is tested against both the file name and the whole relative path,
        // so a pattern can match by name alone.
        var plan = found
            .Where(f => !string.Equals(f.Full, outFull, StringComparison.OrdinalIgnoreCase))
            .Where(f => !o.ExcludePatterns.Any(p =>
                TonArchiveReader.MatchGlob(Path.GetFileName(f.Rel), p) || TonArchiveReader.MatchGlob(f.Rel, p)))
            .Select(f => new PlanItem { FullPath = f.Full, Entry = NewEntry(f.Rel, f.Full) })
            .ToList();
        // Groups files by extension, then by path, so files of one kind sit next to each other in
        // the table and in the block stream.
        if (o.AutoMassArchiveHeuristics)
        {
            plan = plan.OrderBy(p => Path.GetExtension(p.FullPath), StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Entry.RelativePath, StringComparer.Ordinal).ToList();
        }
        return plan;
    }

    /// <summary>
    /// Fills timestamps and attributes from disk. With StripTimestamps none of them are set, and
    /// entries with no disk file (the lexicon keys) get the current time.
    /// </summary>
    private TonFileEntry NewEntry(string relativePath, string? fullPath)
    {
        var entry = new TonFileEntry { RelativePath = relativePath };
        if (_options.StripTimestamps)
            return entry;
        if (fullPath == null)
        {
            entry.CreatedUtc = entry.ModifiedUtc = DateTime.UtcNow.Ticks;
            return entry;
        }
        entry.CreatedUtc = File.GetCreationTimeUtc(fullPath).Ticks;
        entry.ModifiedUtc = File.GetLastWriteTimeUtc(fullPath).Ticks;
        entry.Attributes = (uint)File.GetAttributes(fullPath);
        return entry;
    }

    /// <summary>
    /// Runs the lexicon pipeline and keeps its output only when every file restores exactly.
    /// Returns the two key entries (empty when the layer is not used).
    /// </summary>
    private List<PlanItem> ApplyLexiconLayer(List<PlanItem> plan, Action<string> log, CancellationToken ct,
        IProgress<ArchiveProgress>? prog)
    {
        var o = _options;
        // Solid archives skip the layer entirely, so no key entries are added and the LexiconLayer
        // flag stays clear.
        if (o.Solid)
        {
            log("Lexicon layer not used: solid archives are written without it.");
            return [];
        }

        var result = LexiconPipeline.Run(plan.Select(p => p.FullPath).ToList(), "", o, log, ct, prog);
        var patternKey = result.PatternKeyUtf8;
        byte[] wordKey;
        try
        {
            // The word key is itself stored transformed, so it is restored with the pattern key
            // first. The result serves both the checks below and the stored key entry.
            wordKey = LexiconDecoder.RestoreOriginal(result.WordKeyUtf8, "", "{}"u8, patternKey);
            foreach (var item in plan)
            {
                ct.ThrowIfCancellationRequested();
                var meta = result.OriginalMetaByFullPath[item.FullPath];
                var restored = LexiconDecoder.RestoreOriginal(
                    result.TransformedByFullPath[item.FullPath], item.Entry.RelativePath, wordKey, patternKey);
                // Any file whose round trip does not match its original hash drops the layer for
                // the whole archive.
                if (!HashEngine.Verify(restored, meta.Sha))
                {
                    log($"Lexicon layer not used: {item.Entry.RelativePath} does not restore exactly.");
                    return [];
                }
                // With lexicon bytes, OpenSource stores them in place of ReadSource's output, so
                // stripping or recompression would be bypassed. If either would change a file, the
                // layer is dropped instead.
                if ((o.StripMetadata || o.EnableNestedDeflateRecompress) && !HashEngine.Verify(ReadSource(item.FullPath), meta.Sha))
                {
                    log($"Lexicon layer not used: {item.Entry.RelativePath} is changed by metadata stripping or deflate recompression.");
                    return [];
                }
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            log("Lexicon layer not used: " + ex.Message);
            return [];
        }

        foreach (var item in plan)
        {
            var meta = result.OriginalMetaByFullPath[item.FullPath];
            item.LexiconBytes = result.TransformedByFullPath[item.FullPath];
            // Size and hash come from the original file; ReadChunks keeps them instead of the
            // values of the transformed bytes.
            item.Entry.OriginalSize = (ulong)meta.Size;
            item.Entry.FileHash = meta.Sha;
        }

        // Key entries use their table name as FullPath. They never touch the disk because
        // OpenSource serves LexiconBytes first.
        PlanItem Key(string name, byte[] bytes) => new()
        {
            FullPath = name,
            Entry = NewEntry(name, null),
            LexiconBytes = bytes
        };
        return [Key(LexiconConstants.WordKeyRelativePath, wordKey), Key(LexiconConstants.PatternKeyRelativePath, patternKey)];
    }

    /// <summary>A file's bytes as they are stored: with metadata stripped and deflate recompressed when asked.</summary>
    private byte[] ReadSource(string path)
    {
        var data = File.ReadAllBytes(path);
        if (_options.StripMetadata)
            data = MetadataStripper.StripMetadata(data, path);
        // When recompression returns null, the (possibly stripped) bytes are kept as they are.
        if (_options.EnableNestedDeflateRecompress)
            data = NestedDeflateRecompressor.TryRecompress(path, data) ?? data;
        return data;
    }

    /// <summary>
    /// Picks the bytes that get stored: lexicon output first, then a transformed in-memory copy,
    /// otherwise the file streamed directly from disk.
    /// </summary>
    private Stream OpenSource(PlanItem item)
    {
        if (item.LexiconBytes != null)
            return new MemoryStream(item.LexiconBytes, writable: false);
        if (_options.StripMetadata || _options.EnableNestedDeflateRecompress)
            return new MemoryStream(ReadSource(item.FullPath), writable: false);
        int bufferSize = _options.OptimumRamMode ? 4 * 1024 * 1024 : 4096;
        return new FileStream(item.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, FileOptions.SequentialScan);
    }

    /// <summary>Reads the source, sets size and hash of the entry, and yields its chunks.</summary>
    private IEnumerable<byte[]> ReadChunks(PlanItem item, int blockSize)
    {
        using var src = OpenSource(item);
        using var hasher = HashEngine.CreateIncremental();
        long size = 0;
        // Content-defined chunks are used when dedup is on outside solid mode, so equal runs
        // inside a file are cut into equal chunks; fixed-size blocks are used otherwise.
        IEnumerable<byte[]> chunks = _options.EnableDedup && !_options.Solid
            ? new FastCdcChunker().Chunk(src).Select(c => c.Data)
            : FixedChunks(src, blockSize);
        foreach (var chunk in chunks)
        {
            hasher.Append(chunk);
            size += chunk.Length;
            yield return chunk;
        }

        // Size and hash are set only after the last chunk is yielded, so the entry is complete
        // only once the caller enumerates to the end.
        var hash = hasher.Finalize();
        // Keeps the original size and hash that ApplyLexiconLayer stored. Entries with no hash yet
        // take the values of the bytes actually read.
        if (item.LexiconBytes == null || item.Entry.FileHash.Length == 0)
        {
            item.Entry.OriginalSize = (ulong)size;
            item.Entry.FileHash = hash;
        }
    }

    private static IEnumerable<byte[]> FixedChunks(Stream src, int blockSize)
    {
        while (true)
        {
            // A new buffer for each chunk, because yielded chunks stay alive in block jobs while
            // later ones are read.
            var buffer = new byte[blockSize];
            int n = src.ReadAtLeast(buffer, blockSize, throwOnEndOfStream: false);
            // ReadAtLeast returns fewer than blockSize bytes only at end of stream. With blockSize
            // 4, 10 bytes give chunks of 4, 4 and 2; exactly 8 bytes give 4 and 4, then a zero
            // read that ends the loop.
            if (n == 0)
                yield break;
            yield return n == blockSize ? buffer : buffer[..n];
            if (n < blockSize)
                yield break;
        }
    }

    /// <summary>
    /// Lazily yields each file's blocks. Whole-file duplicates yield nothing and are recorded in
    /// links, and repeated chunks within one file become dedup references.
    /// </summary>
    private IEnumerable<BlockJob> NonSolidJobs(List<PlanItem> items, Dictionary<string, TonFileEntry> wholeFiles,
        List<(TonFileEntry, TonFileEntry)> links, int blockSize, Action<string> log, CancellationToken ct)
    {
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            if (_options.Verbose)
                log($"  Adding: {item.Entry.RelativePath}");
            if (_options.EnableWholeFileDedup)
            {
                byte[] hash;
                // Hashes the bytes that would be stored, so lexicon output or transformed content
                // is compared, not the raw file.
                using (var src = OpenSource(item))
                    hash = HashEngine.Hash(src);
                var key = Convert.ToHexString(hash);
                if (wholeFiles.TryGetValue(key, out var source))
                {
                    // A duplicate produces no chunks, so ReadChunks never fills in its size and
                    // hash; it copies them from the source unless the lexicon layer has already
                    // set them.
                    if (item.LexiconBytes == null)
                    {
                        item.Entry.OriginalSize = source.OriginalSize;
                        item.Entry.FileHash = source.FileHash;
                    }
                    links.Add((item.Entry, source));
                    if (_options.Verbose)
                        log($"  Same content as {source.RelativePath}: {item.Entry.RelativePath}");
                    continue;
                }
                wholeFiles[key] = item.Entry;
            }

            // A new store for each file, so chunk dedup only finds repeats inside the same file.
            var store = _options.EnableDedup ? new ChunkStore() : null;
            foreach (var chunk in ReadChunks(item, blockSize))
            {
                byte[]? dedup = null;
                if (store != null)
                {
                    var h = ChunkStore.HashChunk(chunk);
                    // The chunk is registered at once with a placeholder position, so a repeat
                    // later in this file is caught even before the first copy's batch is written.
                    // WriteBlocks registers it again with its real position.
                    if (store.TryGetDuplicate(h, out _))
                        dedup = h;
                    else
                        store.Register(h, 0, 0, chunk.Length);
                }
                yield return new BlockJob { Path = item.FullPath, Raw = chunk, Entry = item.Entry, DedupHash = dedup, Store = store };
            }
        }
    }

    /// <summary>All files back to back, cut into blocks of the block size.</summary>
    private IEnumerable<BlockJob> SolidJobs(List<PlanItem> items, int blockSize, CancellationToken ct)
    {
        var buffer = new MemoryStream();
        string? firstPath = null;
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            firstPath ??= item.FullPath;
            foreach (var chunk in ReadChunks(item, blockSize))
            {
                int off = 0;
                while (off < chunk.Length)
                {
                    // With blockSize 4 and files A (3 bytes) and B (6 bytes), block 1 holds A's 3
                    // bytes and B's first byte, and block 2 holds four more of B. The last block,
                    // flushed after the loop, holds B's final byte.
                    int take = Math.Min(chunk.Length - off, blockSize - (int)buffer.Length);
                    buffer.Write(chunk, off, take);
                    off += take;
                    if (buffer.Length == blockSize)
                    {
                        // A block is labelled with the file holding its first byte, which picks
                        // its preprocessing; the next block is labelled with the current file.
                        yield return new BlockJob { Path = firstPath, Raw = buffer.ToArray() };
                        buffer.SetLength(0);
                        firstPath = item.FullPath;
                    }
                }
            }
        }
        if (buffer.Length > 0)
            yield return new BlockJob { Path = firstPath!, Raw = buffer.ToArray() };
    }

    /// <summary>Null for Store; otherwise the codecs that compete for each block.</summary>
    private AdaptiveCompressor? CreateCompressor(byte[] dictionary)
    {
        var o = _options;
        var method = o.Method;
        // In solid mode, SolidUseAdaptiveAlgorithms forces Auto. Otherwise Auto is narrowed to
        // Zstd, and any other method is kept.
        if (o.Solid)
            method = o.SolidUseAdaptiveAlgorithms ? CompressionMethod.Auto
                : method == CompressionMethod.Auto ? CompressionMethod.Zstd : method;
        if (method == CompressionMethod.Store)
            return null;

        ICompressionAlgorithm Create(CompressionMethod m)
        {
            switch (m)
            {
                case CompressionMethod.Zstd:
                    var zstd = new ZstdAlgorithm();
                    zstd.SetAdvancedParameters(o.ZstdWindowLog, o.ZstdChainLog, o.ZstdHashLog, o.ZstdTargetLength);
                    // The trained dictionary is given only to the zstd codec.
                    if (dictionary.Length > 0)
                        zstd.SetDictionary(dictionary);
                    return zstd;
                case CompressionMethod.Brotli:
                    return new BrotliAlgorithm { WindowBits = o.BrotliWindowBits };
                case CompressionMethod.Lzma:
                    return new LzmaAlgorithm { DictionarySize = o.LzmaDictionarySize };
                default:
                    return AdaptiveCompressor.CreateAlgorithm(m);
            }
        }

        // Auto builds all four codecs to compete for each block; any other method gets a single
        // codec.
        return new AdaptiveCompressor(method == CompressionMethod.Auto
            ? new[] { CompressionMethod.Zstd, CompressionMethod.Brotli, CompressionMethod.Lzma, CompressionMethod.Ppmd }.Select(Create)
            : [Create(method)]);
    }

    /// <summary>
    /// Compresses up to Threads blocks at once and writes the records in order. Returns the number of records.
    /// </summary>
    private uint WriteBlocks(IEnumerable<BlockJob> jobs, BinaryWriter w, IncrementalHasher checksum,
        AdaptiveCompressor? compressor, TonEncryption? encryption, CancellationToken ct, Action<BlockJob> written)
    {
        // The batch size equals the thread count, so at most that many encoded blocks are held in
        // memory before writing.
        int threads = Math.Max(1, _options.Threads);
        uint count = 0;
        var batch = new List<BlockJob>(threads);

        void Flush()
        {
            // Only data jobs are encoded; dedup references carry a hash instead of a payload.
            Parallel.ForEach(batch.Where(j => j.DedupHash == null),
                new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct },
                j => Encode(j, compressor, encryption));
            foreach (var job in batch)
            {
                long pos = w.BaseStream.Position;
                // The first record of an entry sets its offset, and later ones only raise its
                // count. This relies on an entry's records being consecutive, as NonSolidJobs
                // yields them.
                if (job.Entry is { } entry)
                {
                    if (entry.BlockCount == 0)
                        entry.BlockOffset = (ulong)pos;
                    entry.BlockCount++;
                }

                using var record = new MemoryStream();
                using (var rw = new BinaryWriter(record, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    var hash = job.DedupHash;
                    // Record layout: a method byte, int32 prepared length, int32 payload length, a
                    // byte that is 1 for a dedup reference, then the payload. A reference is
                    // written as Store, with the raw chunk length and the hash as its payload.
                    rw.Write((byte)(hash == null ? job.Method : CompressionMethod.Store));
                    rw.Write(hash == null ? job.Prepared!.Length : job.Raw.Length);
                    rw.Write(hash == null ? job.Payload.Length : hash.Length);
                    rw.Write((byte)(hash == null ? 0 : 1));
                    rw.Write(hash ?? job.Payload);
                }
                var bytes = record.ToArray();
                w.Write(bytes);
                // The whole record feeds the archive checksum in the same order it reaches the
                // stream.
                checksum.Append(bytes);
                if (job.DedupHash == null && job.Store != null)
                    job.Store.Register(ChunkStore.HashChunk(job.Raw), pos, job.Payload.Length, job.Raw.Length);
                count++;
                written(job);
            }
            batch.Clear();
        }

        foreach (var job in jobs)
        {
            ct.ThrowIfCancellationRequested();
            batch.Add(job);
            if (batch.Count >= threads)
                Flush();
        }
        // Writes the last partial batch; with no jobs at all it writes nothing and returns 0.
        Flush();
        return count;
    }

    private void Encode(BlockJob job, AdaptiveCompressor? compressor, TonEncryption? encryption)
    {
        // Reuses a preset Prepared block, as in the continuous stream case; otherwise preprocesses
        // the raw bytes using the block's path.
        var prepared = job.Prepared ??= CompressPreprocess.PrepareBlock(job.Raw, job.Path, _options);
        bool alreadyCompressed = CompressPreprocess.IsAlreadyCompressedPath(job.Path);
        (byte[] data, CompressionMethod method) = compressor == null || CompressPreprocess.IsIncompressiblePayload(prepared, alreadyCompressed)
            ? (prepared, CompressionMethod.Store)
            : compressor.CompressBlock(prepared, _options.Level);
        job.Method = method;
        // Encryption wraps the compressed bytes, so the record's payload length is the encrypted
        // length.
        job.Payload = encryption != null ? encryption.Encrypt(data) : data;
    }
}
