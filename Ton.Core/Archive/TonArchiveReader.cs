/*
 * Reads TON archives: each public entry point first reassembles split parts if needed, opens the
 * file, reads the header and loads the file table, decrypting it when a password is set. The table
 * is Zstd-compressed and sits at an offset given in the header. Payload handling then branches on
 * layout. When the Solid flag is set and every entry shares one block range, the whole payload is
 * decompressed into one buffer and sliced in table order. Otherwise each entry's blocks are read
 * from its own offset, and a dedup cache resolves blocks that point back to earlier content. The
 * lexicon fields hold the word and pattern keys only for the length of one Extract call, and are
 * reset in its finally block.
 */
using Ton.Core.Compression;
using Ton.Core.Deduplication;
using Ton.Core.Format;
using Ton.Core.Integrity;
using Ton.Core.Preprocessing;
using Ton.Core.Preprocessing.Lexicon;
using Ton.Core.Security;
using ZstdSharp;

namespace Ton.Core.Archive;

/// <summary>
/// Reads and extracts TON archives.
/// Implements extraction, archive info reading, and integrity testing.
/// </summary>
public sealed class TonArchiveReader
{
    /// <summary>
    /// Supplies the password, include and exclude filters, overwrite and flat-extract switches, log
    /// sink, progress sink, cancellation token and the buffer-size mode.
    /// </summary>
    private readonly TonExtractOptions _options;
    /// <summary>
    /// Set from the header's LexiconLayer flag at the start of Extract and cleared in its finally
    /// block; WriteExtractedFile reads it to decide whether to capture key entries and restore
    /// other files.
    /// </summary>
    private bool _extractLexiconLayer;
    /// <summary>
    /// Raw bytes of the word key entry. ExtractNonSolid loads it before its loop; in solid
    /// extraction WriteExtractedFile captures it when that entry is written. Restoration needs both
    /// keys to be non-null.
    /// </summary>
    private byte[]? _lexiconWordKeyUtf8;
    /// <summary>
    /// Raw bytes of the pattern key entry, filled and cleared at the same points as the word key.
    /// </summary>
    private byte[]? _lexiconPatternKeyUtf8;

    /// <summary>Maximum single decompressed file for GUI preview (memory safety).</summary>
    public const long MaxPreviewEntryBytes = 512L * 1024 * 1024;

    /// <summary>Maximum total decompressed payload for one solid entry preview pass.</summary>
    public const long MaxPreviewSolidStreamBytes = 512L * 1024 * 1024;

    /// <summary>
    /// The options are stored as given; the password is checked later, in SetupEncryption, and the
    /// filters are checked per entry in ShouldExtract.
    /// </summary>
    public TonArchiveReader(TonExtractOptions options) => _options = options;

    /// <summary>Read-only file stream; larger buffer in Optimum RAM mode.</summary>
    private Stream OpenArchiveReadStream(string path)
    {
        // Optimum RAM mode uses a 4 MiB buffer (4 * 1024 * 1024 = 4,194,304 bytes) instead of
        // 4,096 bytes. SequentialScan suits the mostly forward block reads, though readers still
        // seek to the file table and then back to block offsets.
        int bufferSize = _options.OptimumRamMode ? 4 * 1024 * 1024 : 4096;
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, FileOptions.SequentialScan);
    }

    /// <summary>
    /// Extracts files from a TON archive.
    /// </summary>
    public void Extract(string archivePath, string outputDir)
    {
        // A null log becomes a no-op delegate so the steps below can log without null checks; Emit
        // sends progress with no third value.
        var log = _options.Log ?? (_ => { });
        var ct = _options.CancellationToken;
        var prog = _options.Progress;
        void Emit(string status, double? frac)
            => prog?.Report(new ArchiveProgress(status, frac, null));

        // Split parts are joined first, so every offset read afterwards refers to a single file.
        archivePath = ArchiveSplitter.ReassembleIfNeeded(archivePath);

        using var stream = OpenArchiveReadStream(archivePath);

        using var reader = new BinaryReader(stream);

        // Read and validate header
        var header = TonHeader.ReadFrom(reader);
        // The header must be read first, because it carries the flags, salt, nonce, dictionary and
        // file-table offset that every later step uses.
        log($"TON Archive v{header.FormatVersion}");
        log($"  Method: {header.Method}, Level: {header.CompressionLevel}");
        log($"  Flags: {header.Flags}");

        // Setup encryption if needed
        var encryption = SetupEncryption(header, log);

        // Read file table
        var entries = ReadFileTable(stream, reader, header, encryption);
        // By this point the password has been verified and the table decrypted and deserialized,
        // so a wrong password fails before any output directory is created.
        log($"  Contains {entries.Count} file(s).");

        // planBytes counts only the bytes that will really be written. Example: matching files of
        // 10, 20 and 30 bytes, with the first two already on disk and Overwrite off, give 30. If
        // nothing would be written the result is 0, and the fallback counts all matching bytes (60
        // here) so the progress fraction has a nonzero denominator. GetDestPath runs here too, so
        // an entry path that leaves the folder throws before anything is written.
        var planBytes = MeasureExtractBytes(entries, outputDir);
        if (planBytes <= 0)
            planBytes = MeasureAllMatchingExtractBytes(entries);
        long doneBytes = 0;
        Emit("Extracting…", 0);

        (var zstdDecomp, var brotliDecomp, var lzmaDecomp, var ppmdDecomp) = CreatePayloadDecompressors(header.Dictionary);

        // The root folder is created even when every entry ends up filtered or skipped.
        Directory.CreateDirectory(outputDir);

        // The lexicon state is armed before either extraction path runs. The keys are cleared so
        // nothing from an earlier call can be applied to this archive.
        _extractLexiconLayer = header.Flags.HasFlag(TonFlags.LexiconLayer);
        _lexiconWordKeyUtf8 = null;
        _lexiconPatternKeyUtf8 = null;

        // The finally block resets the lexicon state even when extraction is cancelled or throws,
        // because the fields live on the reader instance and it can be reused.
        try
        {
        int extractedCount;
        // Only the all-entries-share-one-range layout takes the solid path; a Solid-flagged
        // archive with differing ranges is read entry by entry.
        if (IsConcatenatedSolidLayout(header, entries))
            extractedCount = ExtractSolid(stream, reader, header, entries, encryption,
                zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp,
                outputDir, log, ref doneBytes, planBytes, ct, prog);
        else
            extractedCount = ExtractNonSolid(stream, reader, header, entries, encryption,
                zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp,
                outputDir, log, ref doneBytes, planBytes, ct, prog);

        // Reported only on success; an exception skips the final progress report and the summary
        // log line.
        Emit("Finished", 1.0);
        log($"\nExtracted {extractedCount} file(s) to {outputDir}");
        }
        finally
        {
            // The keys can hold whole key files in memory, so they are dropped here rather than
            // kept until the next call.
            _extractLexiconLayer = false;
            _lexiconWordKeyUtf8 = null;
            _lexiconPatternKeyUtf8 = null;
        }
    }

    /// <summary>
    /// Applies the same filter and exists-without-overwrite checks as the extraction loops, and
    /// sums OriginalSize as declared in the table rather than actual decompressed lengths.
    /// </summary>
    private long MeasureExtractBytes(List<TonFileEntry> entries, string outputDir)
    {
        long total = 0;
        foreach (var entry in entries)
        {
            if (!ShouldExtract(entry.RelativePath))
                continue;
            var dest = GetDestPath(outputDir, entry.RelativePath);
            if (File.Exists(dest) && !_options.Overwrite)
                continue;
            total += (long)entry.OriginalSize;
        }
        return total;
    }

    /// <summary>
    /// Fallback total: every entry that passes the include and exclude filters, whether or not its
    /// destination exists.
    /// </summary>
    private long MeasureAllMatchingExtractBytes(List<TonFileEntry> entries)
    {
        long total = 0;
        foreach (var entry in entries)
        {
            if (!ShouldExtract(entry.RelativePath))
                continue;
            total += (long)entry.OriginalSize;
        }
        return total;
    }

    /// <summary>True when the solid flag is set and all entries share one block range: one decompress stream then slice by file order.</summary>
    private static bool IsConcatenatedSolidLayout(TonHeader header, IReadOnlyList<TonFileEntry> entries)
    {
        // An empty table is never treated as solid, so it goes down the non-solid path and
        // extracts nothing.
        if (!header.Flags.HasFlag(TonFlags.Solid) || entries.Count == 0)
            return false;
        if (entries.Count == 1)
            return true;
        // Every entry must match entry 0's offset and block count. Example: (100, 3) and (100, 3)
        // gives true; (100, 3) and (250, 2) gives false, and that archive is read per entry.
        ulong off0 = entries[0].BlockOffset;
        uint cnt0 = entries[0].BlockCount;
        for (int i = 1; i < entries.Count; i++)
        {
            if (entries[i].BlockOffset != off0 || entries[i].BlockCount != cnt0)
                return false;
        }
        return true;
    }

    private static long SumDeclaredSolidBytes(IReadOnlyList<TonFileEntry> entries)
    {
        long n = 0;
        // The conversion and the addition both sit inside checked, so a size above long.MaxValue
        // or a total that overflows throws OverflowException instead of wrapping.
        foreach (var e in entries)
            n = checked(n + (long)e.OriginalSize);
        return n;
    }

    private static void ValidateSolidPayloadMatchesTable(byte[] solidData, IReadOnlyList<TonFileEntry> entries)
    {
        long expected = SumDeclaredSolidBytes(entries);
        // The lengths must match exactly before any slicing. Example: entries of 10 and 20 bytes
        // expect 30; a 29-byte stream throws here, so Array.Copy can never read past the end and
        // no partial output is written.
        if (solidData.Length != expected)
        {
            throw new InvalidDataException(
                $"Solid stream decompresses to {solidData.Length:N0} bytes, but the file table declares {expected:N0} bytes uncompressed. " +
                "The archive may be truncated, corrupted, or inconsistent.");
        }
    }

    /// <summary>
    /// Extracts entries one by one. For each entry it seeks to the entry's block offset,
    /// decompresses its BlockCount blocks in order into memory, then writes the file. Progress is
    /// spread across blocks by estimated bytes.
    /// </summary>
    private int ExtractNonSolid(
        Stream stream, BinaryReader reader, TonHeader header, List<TonFileEntry> entries,
        TonEncryption? encryption,
        ZstdAlgorithm zstdDecomp, BrotliAlgorithm brotliDecomp, LzmaAlgorithm lzmaDecomp, PpmdAlgorithm ppmdDecomp,
        string outputDir, Action<string> log,
        ref long doneBytes, long planBytes, CancellationToken ct, IProgress<ArchiveProgress>? prog)
    {
        // The cache is keyed by the uppercase hex hash of each decompressed block and is shared by
        // all entries in this call. A block in a later file can therefore refer to content first
        // decoded in an earlier file, so the table order of the entries matters.
        var dedupCache = new Dictionary<string, byte[]>();
        // The lexicon keys are loaded right after this, before the loop, so every file can be
        // restored regardless of where the key entries sit in the table. ReadLexiconKeys moves the
        // stream, but each entry seeks to its own offset anyway.
        int extractedCount = 0;
        (_lexiconWordKeyUtf8, _lexiconPatternKeyUtf8) = ReadLexiconKeys(stream, reader, header, entries, encryption,
            zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            // With the layer on, the key entries are internal and are never written as user files.
            // This check comes before the filters, so they are not logged as skipped either.
            if (_extractLexiconLayer && LexiconConstants.IsReservedRelativePath(entry.RelativePath))
                continue;
            if (!ShouldExtract(entry.RelativePath))
            {
                log($"  Skipping: {entry.RelativePath}");
                continue;
            }

            // GetDestPath throws for an escaping path, which aborts the whole extraction, not just
            // this entry.
            string destPath = GetDestPath(outputDir, entry.RelativePath);
            string? destDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir))
                Directory.CreateDirectory(destDir);

            // Existing files are left untouched unless Overwrite is set; the file is not read, so
            // doneBytes does not advance for it.
            if (File.Exists(destPath) && !_options.Overwrite)
            {
                log($"  Exists, skipping: {entry.RelativePath}");
                continue;
            }

            log($"  Extracting: {entry.RelativePath} ({TonArchiveWriter.FormatSize((long)entry.OriginalSize)})");
            // A null fraction marks progress as indeterminate when there is no plan total.
            prog?.Report(new ArchiveProgress("Extracting: " + entry.RelativePath,
                planBytes <= 0 ? (double?)null : doneBytes / (double)planBytes, null));

            // An entry's blocks are contiguous from BlockOffset, so after this seek each call to
            // ReadAndDecompressBlock leaves the reader at the next block.
            stream.Position = (long)entry.BlockOffset;

            using var fileData = new MemoryStream();

            for (uint b = 0; b < entry.BlockCount; b++)
            {
                ct.ThrowIfCancellationRequested();
                // The bytes done through block b are estimated as if blocks were even, using
                // unsigned math. Example: OriginalSize 1000 with 3 blocks gives 333, 666 and 1000.
                if (planBytes > 0 && entry.BlockCount > 0)
                {
                    long bytesThroughThisBlock = (long)((ulong)entry.OriginalSize * (b + 1UL) / (ulong)entry.BlockCount);
                    // Above 200 blocks only every 4th block and the last are reported. Example:
                    // 201 blocks report b = 0, 4, ..., 200.
                    uint nth = entry.BlockCount > 200 ? 4u : 1u;
                    if (b % nth == 0 || b + 1 == entry.BlockCount)
                    {
                        prog?.Report(new ArchiveProgress(
                            $"{entry.RelativePath} — block {b + 1}/{entry.BlockCount}",
                            Math.Min(1.0, (doneBytes + bytesThroughThisBlock) / (double)planBytes), null));
                    }
                }

                // The cache is filled only when the header enables dedup. Otherwise a block marked
                // as a reference finds no cache entry and throws.
                byte[] decompressed = ReadAndDecompressBlock(
                    reader, encryption,
                    zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp,
                    header.Flags.HasFlag(TonFlags.DedupEnabled), dedupCache);
                fileData.Write(decompressed);
            }

            // The whole file is built in memory before writing, so its size is bounded by
            // available memory.
            byte[] fileBytes = fileData.ToArray();
            WriteExtractedFile(fileBytes, destPath, entry, log);
            // Progress advances by the declared size, even if the decompressed length differs.
            doneBytes += (long)entry.OriginalSize;
            extractedCount++;
        }

        return extractedCount;
    }

    /// <summary>
    /// Builds the single solid buffer, either from a continuous framed payload or from concatenated
    /// blocks, checks its length against the table, then writes each entry's slice in table order.
    /// Progress uses 0 to 0.35 for decompression and 0.35 to 1.0 for writing.
    /// </summary>
    private int ExtractSolid(
        Stream stream, BinaryReader reader, TonHeader header, List<TonFileEntry> entries,
        TonEncryption? encryption,
        ZstdAlgorithm zstdDecomp, BrotliAlgorithm brotliDecomp, LzmaAlgorithm lzmaDecomp, PpmdAlgorithm ppmdDecomp,
        string outputDir, Action<string> log,
        ref long doneBytes, long planBytes, CancellationToken ct, IProgress<ArchiveProgress>? prog)
    {
        if (entries.Count == 0)
            return 0;

        // All entries share one range here, so entry 0's offset and block count locate the whole
        // stream.
        stream.Position = (long)entries[0].BlockOffset;
        uint blockCount = entries[0].BlockCount;

        byte[] solidData;
        if (header.Flags.HasFlag(TonFlags.SolidContinuousStream))
        {
            // The continuous payload is a single record with no per-block steps, so a fixed 0.2 is
            // reported.
            prog?.Report(new ArchiveProgress("Decompressing continuous solid stream…", 0.2, null));
            solidData = ReadSolidContinuousPayload(reader, encryption,
                zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
        }
        else
        {
            using var combined = new MemoryStream();
            // No dedup cache is passed here, so a block marked as a reference throws
            // InvalidDataException.
            for (uint b = 0; b < blockCount; b++)
            {
                ct.ThrowIfCancellationRequested();
                uint nth = blockCount > 200 ? 4u : 1u;
                if (b % nth == 0 || b + 1 == blockCount)
                {
                    // Example: block 5 of 10 reports 5 / 10 * 0.35 = 0.175.
                    prog?.Report(new ArchiveProgress(
                        $"Decompressing solid data ({b + 1}/{blockCount})",
                        (b + 1.0) / blockCount * 0.35, null));
                }
                byte[] decompressed = ReadAndDecompressBlock(
                    reader, encryption,
                    zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
                combined.Write(decompressed);
            }
            solidData = combined.ToArray();
        }

        // Once the total matches, every slice below lies inside the buffer.
        ValidateSolidPayloadMatchesTable(solidData, entries);

        int extractedCount = 0;
        long readPos = 0;

        // Skipped entries still advance readPos, so later slices stay aligned with table order.
        // Example: sizes 10, 20 and 30 with the first skipped copy the second from offset 10.
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            if (!ShouldExtract(entry.RelativePath))
            {
                log($"  Skipping: {entry.RelativePath}");
                readPos += (long)entry.OriginalSize;
                continue;
            }

            string destPath = GetDestPath(outputDir, entry.RelativePath);
            string? destDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir))
                Directory.CreateDirectory(destDir);

            if (File.Exists(destPath) && !_options.Overwrite)
            {
                log($"  Exists, skipping: {entry.RelativePath}");
                readPos += (long)entry.OriginalSize;
                continue;
            }

            // The validated total equals the array length, and a byte array's length fits in int,
            // so each entry size fits in int.
            int size = (int)entry.OriginalSize;
            log($"  Extracting: {entry.RelativePath} ({TonArchiveWriter.FormatSize(size)})");

            byte[] fileBytes = new byte[size];
            Array.Copy(solidData, readPos, fileBytes, 0, size);
            readPos += size;

            // With the lexicon layer on, key entries are not skipped here. WriteExtractedFile
            // captures them as they pass, so only files later in table order than both keys are
            // restored.
            WriteExtractedFile(fileBytes, destPath, entry, log);
            doneBytes += size;
            // Example: half the planned bytes done reports 0.35 + 0.65 * 0.5 = 0.675.
            if (planBytes > 0 && prog != null)
                prog.Report(new ArchiveProgress("Extracting: " + entry.RelativePath,
                    0.35 + 0.65 * (doneBytes / (double)planBytes), null));
            extractedCount++;
        }

        return extractedCount;
    }

    /// <summary>
    /// Reads a single compressed data block and decompresses it.
    /// </summary>
    private byte[] ReadAndDecompressBlock(
        BinaryReader reader, TonEncryption? encryption,
        ZstdAlgorithm zstdDecomp, BrotliAlgorithm brotliDecomp, LzmaAlgorithm lzmaDecomp, PpmdAlgorithm ppmdDecomp,
        bool trackDedup = false, Dictionary<string, byte[]>? dedupCache = null)
    {
        // The block header is 10 bytes, little-endian as BinaryReader reads it: method byte,
        // uncompressed size, compressed size, dedup byte.
        CompressionMethod method = (CompressionMethod)reader.ReadByte();
        int rawSize = reader.ReadInt32();  // uncompressed size
        int compSize = reader.ReadInt32();  // compressed size
        byte dedupRef = reader.ReadByte();

        // A value of 1 means the hash follows instead of a payload. The cached array itself is
        // returned, and the shown callers only copy it into a MemoryStream. Any other value is
        // read as a normal block.
        if (dedupRef == 1)
        {
            string hashHex = Convert.ToHexString(reader.ReadBytes(TonConstants.HashSize));
            if (dedupCache != null && dedupCache.TryGetValue(hashHex, out byte[]? cached))
                return cached;
            throw new InvalidDataException($"Dedup reference not found: {hashHex}");
        }

        // The payload is read, then decrypted, then decompressed; encryption wraps the compressed
        // bytes, so this order must match.
        byte[] payload = reader.ReadBytes(compSize);

        // Decrypt if needed
        if (encryption != null)
            payload = encryption.Decrypt(payload);

        byte[] decompressed;
        // Store blocks use the payload as it is; rawSize is not checked on this path.
        if (method == CompressionMethod.Store)
        {
            decompressed = payload;
        }
        else
        {
            // Store is handled above, so only compressed methods reach GetDecompressor, which
            // throws NotSupportedException for unknown bytes.
            var decomp = GetDecompressor(method, zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
            decompressed = decomp.Decompress(payload, rawSize);
        }

        // Reverse preprocessing
        byte[] result = PreprocessPipeline.Reverse(decompressed);

        // Cache for dedup
        if (trackDedup && dedupCache != null)
        {
            // The key is the hash after preprocessing is reversed, so a later reference must carry
            // the hash of that final block content.
            string hashHex = Convert.ToHexString(ChunkStore.HashChunk(result));
            dedupCache[hashHex] = result;
        }

        return result;
    }

    private void WriteExtractedFile(byte[] fileBytes, string destPath, TonFileEntry entry, Action<string> log)
    {
        // Separators are normalized so table paths written with backslashes still match the
        // '/'-based key paths.
        string rel = entry.RelativePath.Replace('\\', '/');
        if (_extractLexiconLayer)
        {
            if (rel.Equals(LexiconConstants.WordKeyRelativePath, StringComparison.Ordinal))
            {
                _lexiconWordKeyUtf8 = fileBytes;
            }
            else if (rel.Equals(LexiconConstants.PatternKeyRelativePath, StringComparison.Ordinal))
            {
                _lexiconPatternKeyUtf8 = fileBytes;
            }
            else if (_lexiconWordKeyUtf8 != null && _lexiconPatternKeyUtf8 != null)
            {
                // Restoration uses the normalized path and runs before hashing, so the stored hash
                // is compared against the restored content.
                fileBytes = LexiconDecoder.RestoreOriginal(
                    fileBytes, rel, _lexiconWordKeyUtf8, _lexiconPatternKeyUtf8);
            }
        }

        // Verify hash
        if (!HashEngine.Verify(fileBytes, entry.FileHash))
        {
            // A mismatch only logs a warning; the file is still written and still counted as
            // extracted.
            log($"  WARNING: Hash mismatch for {entry.RelativePath}! File may be corrupted.");
        }

        // WriteAllBytes replaces any existing file; callers have already applied the Overwrite
        // rule.
        File.WriteAllBytes(destPath, fileBytes);

        // Restore timestamps
        if (entry.ModifiedUtc != 0)
            File.SetLastWriteTimeUtc(destPath, new DateTime(entry.ModifiedUtc, DateTimeKind.Utc));
        if (entry.CreatedUtc != 0)
            File.SetCreationTimeUtc(destPath, new DateTime(entry.CreatedUtc, DateTimeKind.Utc));
        if (entry.Attributes != 0)
        {
            // Failures to set attributes are ignored, so extraction still succeeds when a stored
            // flag cannot be applied.
            try { File.SetAttributes(destPath, (FileAttributes)entry.Attributes); } catch { }
        }
    }

    private string GetDestPath(string outputDir, string relativePath)
    {
        // Flat mode keeps only the file name, with no containment check. Same-named files from
        // different folders map to one path, and the exists and overwrite rules then decide which
        // one survives.
        if (_options.FlatExtract)
        {
            return Path.Combine(outputDir, Path.GetFileName(relativePath));
        }
        string rel = relativePath.Replace('/', Path.DirectorySeparatorChar);
        // A rooted path or ".." segments must not lead out of the output folder.
        string root = Path.GetFullPath(outputDir + Path.DirectorySeparatorChar);
        // The root ends with a separator, so a sibling folder such as /data/out2 cannot pass the
        // prefix test for /data/out. Path.Combine returns rel alone when rel is rooted, and
        // GetFullPath resolves "..". Example: "../x" under /data/out becomes /data/x and is
        // rejected below.
        string dest = Path.GetFullPath(Path.Combine(root, rel));
        // An ordinal comparison means paths that differ only in case do not match.
        if (!dest.StartsWith(root, StringComparison.Ordinal))
            throw new InvalidDataException("Entry path leaves the output folder: " + relativePath);
        return dest;
    }

    /// <summary>
    /// Lists files in a TON archive.
    /// </summary>
    public List<TonFileEntry> ListArchive(string archivePath)
    {
        // Lists without logging. An encrypted archive still needs a correct password, or
        // SetupEncryption throws.
        archivePath = ArchiveSplitter.ReassembleIfNeeded(archivePath);
        using var stream = OpenArchiveReadStream(archivePath);
        using var reader = new BinaryReader(stream);
        var header = TonHeader.ReadFrom(reader);
        var encryption = SetupEncryption(header, null);
        return ReadFileTable(stream, reader, header, encryption);
    }

    /// <summary>
    /// Reads archive info (header + file table).
    /// </summary>
    public (TonHeader header, List<TonFileEntry> entries) ReadArchiveInfo(string archivePath)
    {
        // The header is read outside the try, so a bad or missing header throws to the caller.
        archivePath = ArchiveSplitter.ReassembleIfNeeded(archivePath);
        using var stream = OpenArchiveReadStream(archivePath);
        using var reader = new BinaryReader(stream);
        var header = TonHeader.ReadFrom(reader);

        try
        {
            TonEncryption? encryption = null;
            // The password is not verified here. Without a password, encryption stays null and the
            // raw table bytes go to Zstd.
            if (header.Flags.HasFlag(TonFlags.Encrypted) && !string.IsNullOrEmpty(_options.Password))
                encryption = TonEncryption.FromPassword(_options.Password, header.Salt);

            var entries = ReadFileTable(stream, reader, header, encryption);
            return (header, entries);
        }
        catch
        {
            // Any failure reading the table, such as a wrong password or damaged data, yields the
            // header with an empty entry list instead of throwing.
            return (header, new List<TonFileEntry>());
        }
    }

    /// <summary>
    /// Decompresses and verifies a single file in memory (e.g. text preview).
    /// </summary>
    /// <remarks>
    /// Non-solid archives: only that file's blocks are read. Solid archives: the whole solid stream
    /// is decompressed and the entry is sliced out, within the preview size limit.
    /// </remarks>
    public byte[] ReadEntryUncompressed(string archivePath, TonFileEntry entry)
    {
        archivePath = ArchiveSplitter.ReassembleIfNeeded(archivePath);
        using var stream = OpenArchiveReadStream(archivePath);
        using var reader = new BinaryReader(stream);
        var header = TonHeader.ReadFrom(reader);
        var encryption = SetupEncryption(header, null);
        var entries = ReadFileTable(stream, reader, header, encryption);
        // The target is looked up by ordinal path in a freshly read table, so the passed entry
        // only has to supply the path.
        var target = entries.FirstOrDefault(e => string.Equals(e.RelativePath, entry.RelativePath, StringComparison.Ordinal));
        if (target == null)
            throw new InvalidOperationException("Entry not found in archive: " + entry.RelativePath);

        // Solid archives are limited by the whole stream's declared size, because the entire
        // stream must be decompressed. Non-solid archives are limited by the one entry's size.
        if (IsConcatenatedSolidLayout(header, entries))
        {
            long solidDecl = SumDeclaredSolidBytes(entries);
            if (solidDecl > MaxPreviewSolidStreamBytes)
            {
                throw new InvalidOperationException(
                    $"Solid archive is too large to preview ({TonArchiveWriter.FormatSize(solidDecl)} decompressed; limit {TonArchiveWriter.FormatSize(MaxPreviewSolidStreamBytes)}).");
            }
        }
        else if ((long)target.OriginalSize > MaxPreviewEntryBytes)
        {
            throw new InvalidOperationException(
                $"File is too large to preview ({TonArchiveWriter.FormatSize((long)target.OriginalSize)}; limit {TonArchiveWriter.FormatSize(MaxPreviewEntryBytes)}).");
        }

        (var zstdDecomp, var brotliDecomp, var lzmaDecomp, var ppmdDecomp) = CreatePayloadDecompressors(header.Dictionary);

        byte[] result;
        if (IsConcatenatedSolidLayout(header, entries))
        {
            result = ReadSolidSingleEntryBytes(stream, reader, header, entries, target, encryption,
                zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
        }
        else
        {
            result = ReadNonSolidSingleEntryBytes(
                stream, reader, header, target, encryption,
                zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
            // The keys are read after the entry; ReadLexiconKeys seeks on its own, so this order
            // does not disturb the result. The solid branch applies no lexicon restoration.
            var (wordKey, patternKey) = ReadLexiconKeys(stream, reader, header, entries, encryption,
                zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
            if (wordKey != null && patternKey != null)
                result = LexiconDecoder.RestoreOriginal(result, target.RelativePath, wordKey, patternKey);
        }

        // Unlike extraction, a mismatch throws here, so callers never receive unverified bytes.
        if (!HashEngine.Verify(result, target.FileHash))
            throw new InvalidDataException("Hash mismatch for " + target.RelativePath + ".");
        return result;
    }

    /// <summary>
    /// Each call uses a fresh dedup cache, so references resolve only against earlier blocks of
    /// this same entry.
    /// </summary>
    private byte[] ReadNonSolidSingleEntryBytes(
        Stream stream, BinaryReader reader, TonHeader header, TonFileEntry target, TonEncryption? encryption,
        ZstdAlgorithm zstdDecomp, BrotliAlgorithm brotliDecomp, LzmaAlgorithm lzmaDecomp, PpmdAlgorithm ppmdDecomp)
    {
        stream.Position = (long)target.BlockOffset;
        using var fileData = new MemoryStream();
        var dedupCache = new Dictionary<string, byte[]>();
        for (uint b = 0; b < target.BlockCount; b++)
        {
            byte[] decompressed = ReadAndDecompressBlock(
                reader, encryption,
                zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp,
                header.Flags.HasFlag(TonFlags.DedupEnabled), dedupCache);
            fileData.Write(decompressed);
        }
        return fileData.ToArray();
    }

    /// <summary>The lexicon layer's word and pattern keys; nulls when the archive has no layer.</summary>
    private (byte[]? WordKey, byte[]? PatternKey) ReadLexiconKeys(
        Stream stream, BinaryReader reader, TonHeader header, List<TonFileEntry> entries, TonEncryption? encryption,
        ZstdAlgorithm zstdDecomp, BrotliAlgorithm brotliDecomp, LzmaAlgorithm lzmaDecomp, PpmdAlgorithm ppmdDecomp)
    {
        // Without the flag no entries are searched. With it, First throws
        // InvalidOperationException if either key entry is missing from the table.
        if (!header.Flags.HasFlag(TonFlags.LexiconLayer))
            return (null, null);
        // Each key is read as a non-solid entry from its own block range. Afterwards the stream
        // sits past the pattern key, so callers must seek before reading further.
        byte[] Read(string name) => ReadNonSolidSingleEntryBytes(stream, reader, header,
            entries.First(e => e.RelativePath == name), encryption, zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
        return (Read(LexiconConstants.WordKeyRelativePath), Read(LexiconConstants.PatternKeyRelativePath));
    }

    /// <summary>
    /// Decompresses the whole solid stream, then walks the declared sizes in table order to find
    /// the target's slice.
    /// </summary>
    private byte[] ReadSolidSingleEntryBytes(
        Stream stream, BinaryReader reader, TonHeader header, List<TonFileEntry> entries, TonFileEntry target, TonEncryption? encryption,
        ZstdAlgorithm zstdDecomp, BrotliAlgorithm brotliDecomp, LzmaAlgorithm lzmaDecomp, PpmdAlgorithm ppmdDecomp)
    {
        if (entries.Count == 0)
            return Array.Empty<byte>();

        stream.Position = (long)entries[0].BlockOffset;
        uint blockCount = entries[0].BlockCount;

        byte[] solidData;
        if (header.Flags.HasFlag(TonFlags.SolidContinuousStream))
        {
            solidData = ReadSolidContinuousPayload(reader, encryption,
                zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
        }
        else
        {
            using var combined = new MemoryStream();
            for (uint b = 0; b < blockCount; b++)
            {
                byte[] decompressed = ReadAndDecompressBlock(
                    reader, encryption,
                    zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
                combined.Write(decompressed);
            }
            solidData = combined.ToArray();
        }

        // Example: sizes 10, 20 and 30 with the third as target give readPos 30 and copy 30 bytes.
        long readPos = 0;
        foreach (var entry in entries)
        {
            if (string.Equals(entry.RelativePath, target.RelativePath, StringComparison.Ordinal))
            {
                // The guard keeps the size within an int-indexed array; sizes are not checked
                // against solidData.Length on this path.
                if (entry.OriginalSize > int.MaxValue)
                    throw new InvalidOperationException("Entry is too large for in-memory read: " + entry.RelativePath);
                int size = (int)entry.OriginalSize;
                byte[] fileBytes = new byte[size];
                Array.Copy(solidData, readPos, fileBytes, 0, size);
                return fileBytes;
            }

            readPos += (long)entry.OriginalSize;
        }

        throw new InvalidOperationException("Solid entry not found in decompressed stream.");
    }

    /// <summary>
    /// Streams the archive: checks each entry's decompressed data against the stored SHA-256, without writing files to disk.
    /// </summary>
    public DeepVerifyReport DeepVerifyArchive(string archivePath)
    {
        // Issues are collected rather than thrown, and only failures outside the per-entry checks
        // end the run early.
        var issues = new List<DeepVerifyIssue>();
        var ct = _options.CancellationToken;
        var prog = _options.Progress;

        try
        {
            archivePath = ArchiveSplitter.ReassembleIfNeeded(archivePath);
            using var stream = OpenArchiveReadStream(archivePath);
            using var reader = new BinaryReader(stream);
            var header = TonHeader.ReadFrom(reader);
            var encryption = SetupEncryption(header, _options.Log);
            var entries = ReadFileTable(stream, reader, header, encryption);

            (var zstdDecomp, var brotliDecomp, var lzmaDecomp, var ppmdDecomp) = CreatePayloadDecompressors(header.Dictionary);

            int n = entries.Count;
            int filesChecked = 0;

            // The solid branch decompresses once and then hashes slices in place; the non-solid
            // branch decodes each entry on its own.
            if (IsConcatenatedSolidLayout(header, entries))
            {
                if (entries.Count == 0)
                {
                    prog?.Report(new ArchiveProgress("Finished", 1.0, null));
                    return new DeepVerifyReport { StructureOk = true, FilesChecked = 0, Issues = issues };
                }

                stream.Position = (long)entries[0].BlockOffset;
                uint blockCount = entries[0].BlockCount;
                byte[] solidData;
                if (header.Flags.HasFlag(TonFlags.SolidContinuousStream))
                {
                    prog?.Report(new ArchiveProgress("Decompressing continuous solid…", 0.2, null));
                    solidData = ReadSolidContinuousPayload(reader, encryption,
                        zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
                }
                else
                {
                    using var combined = new MemoryStream();
                    for (uint b = 0; b < blockCount; b++)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Every 8th block is reported (b = 0, 8, 16, ...), over a decompression
                        // range of 0 to 0.45.
                        if ((b & 7u) == 0)
                        {
                            prog?.Report(new ArchiveProgress(
                                $"Decompressing solid ({b + 1}/{blockCount})",
                                (b + 1.0) / blockCount * 0.45, null));
                        }
                        byte[] decompressed = ReadAndDecompressBlock(
                            reader, encryption,
                            zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
                        combined.Write(decompressed);
                    }
                    solidData = combined.ToArray();
                }

                long readPos = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var entry = entries[i];
                    // Example: entry 2 of 4 reports 0.45 + 0.55 * 2 / 4 = 0.725.
                    prog?.Report(new ArchiveProgress("Verifying " + entry.RelativePath,
                        n > 0 ? 0.45 + 0.55 * (i + 1) / n : 1.0, null));
                    long seg = (long)entry.OriginalSize;
                    // A slice past the buffer makes every later offset invalid, so the loop stops.
                    // Unchecked entries are not counted.
                    if (readPos + seg > solidData.Length)
                    {
                        issues.Add(new DeepVerifyIssue
                        {
                            RelativePath = entry.RelativePath,
                            Message = "Truncated solid stream (declared size past decompressed payload)."
                        });
                        break;
                    }

                    // An oversized entry is recorded and skipped, but readPos still advances so
                    // the following slices stay aligned.
                    if (seg > int.MaxValue)
                    {
                        issues.Add(new DeepVerifyIssue
                        {
                            RelativePath = entry.RelativePath,
                            Message = "Entry too large for in-memory verify; use extract + external hash."
                        });
                        readPos += seg;
                        filesChecked++;
                        continue;
                    }

                    // Hashing a span of the buffer avoids copying each file.
                    if (!HashEngine.Verify(solidData.AsSpan((int)readPos, (int)seg), entry.FileHash))
                    {
                        issues.Add(new DeepVerifyIssue
                        {
                            RelativePath = entry.RelativePath,
                            Message = "SHA-256 mismatch after decompress."
                        });
                    }

                    readPos += seg;
                    filesChecked++;
                }

                // This catches leftover bytes, as well as stopping early after truncation.
                if (readPos != solidData.Length)
                {
                    issues.Add(new DeepVerifyIssue
                    {
                        RelativePath = "(solid stream)",
                        Message = "Decompressed solid size does not match sum of file sizes."
                    });
                }
            }
            else
            {
                // As in extraction, the keys are read before the loop. The key entries themselves
                // are also verified in the loop.
                var (wordKey, patternKey) = ReadLexiconKeys(stream, reader, header, entries, encryption,
                    zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
                for (int i = 0; i < entries.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var entry = entries[i];
                    prog?.Report(new ArchiveProgress("Verifying " + entry.RelativePath, n > 0 ? (i + 1.0) / n : 1.0, null));
                    // The try covers one entry, so a decode failure is recorded for that entry and
                    // the run continues.
                    try
                    {
                        byte[] raw = ReadNonSolidSingleEntryBytes(
                            stream, reader, header, entry, encryption,
                            zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
                        if (wordKey != null && patternKey != null)
                            raw = LexiconDecoder.RestoreOriginal(raw, entry.RelativePath, wordKey, patternKey);
                        // The length is checked after restoration. A length mismatch is reported
                        // instead of a hash mismatch.
                        if (raw.Length != (long)entry.OriginalSize)
                        {
                            issues.Add(new DeepVerifyIssue
                            {
                                RelativePath = entry.RelativePath,
                                Message = "Decompressed length does not match declared size."
                            });
                        }
                        else if (!HashEngine.Verify(raw, entry.FileHash))
                        {
                            issues.Add(new DeepVerifyIssue
                            {
                                RelativePath = entry.RelativePath,
                                Message = "SHA-256 mismatch after decompress."
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        issues.Add(new DeepVerifyIssue
                        {
                            RelativePath = entry.RelativePath,
                            Message = ex.Message
                        });
                    }

                    filesChecked++;
                }
            }

            prog?.Report(new ArchiveProgress("Finished", 1.0, null));
            return new DeepVerifyReport { StructureOk = true, FilesChecked = filesChecked, Issues = issues };
        }
        catch (Exception ex)
        {
            // Failures in the header, password, table or solid decompression land here; the run
            // reports StructureOk false and zero files checked.
            issues.Add(new DeepVerifyIssue { RelativePath = "(archive)", Message = ex.Message });
            return new DeepVerifyReport { StructureOk = false, FilesChecked = 0, Issues = issues };
        }
    }

    /// <summary>
    /// Quick test: open archive, check magic, read file table.
    /// </summary>
    public bool TestArchive(string archivePath)
    {
        // Only the header, password and file table are checked; no payload block is decompressed.
        var log = _options.Log ?? (_ => { });
        try
        {
            archivePath = ArchiveSplitter.ReassembleIfNeeded(archivePath);
            using var stream = OpenArchiveReadStream(archivePath);
            using var reader = new BinaryReader(stream);

            var header = TonHeader.ReadFrom(reader);
            var encryption = SetupEncryption(header, null);
            var entries = ReadFileTable(stream, reader, header, encryption);

            log($"Archive OK: {entries.Count} file(s), format v{header.FormatVersion}");
            return true;
        }
        catch (Exception ex)
        {
            log($"Archive FAILED: {ex.Message}");
            return false;
        }
    }

    private static (ZstdAlgorithm zstdDecomp, BrotliAlgorithm brotliDecomp, LzmaAlgorithm lzmaDecomp, PpmdAlgorithm ppmdDecomp) CreatePayloadDecompressors(byte[] dictionary)
    {
        // New instances are made on each call. The archive's dictionary goes only to Zstd, and
        // only when it is non-empty.
        var zstdDecomp = new ZstdAlgorithm();
        if (dictionary.Length > 0)
            zstdDecomp.SetDictionary(dictionary);
        // A window log of 30 allows Zstd windows up to 2^30 bytes (1 GiB), and long-distance
        // matching is switched on. Brotli gets 24 window bits.
        zstdDecomp.SetDecodeWindowLogMax(30);
        zstdDecomp.EnableLongDistanceMatching();
        var brotliDecomp = new BrotliAlgorithm { WindowBits = 24 };
        var lzmaDecomp = new LzmaAlgorithm();
        var ppmdDecomp = new PpmdAlgorithm();
        return (zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
    }

    private static byte[] ReadSolidContinuousPayload(BinaryReader reader, TonEncryption? encryption,
        ZstdAlgorithm zstdDecomp, BrotliAlgorithm brotliDecomp, LzmaAlgorithm lzmaDecomp, PpmdAlgorithm ppmdDecomp)
    {
        // Uses the same 10-byte record header as a block. A nonzero dedup byte is rejected because
        // there is no cache here.
        var method = (CompressionMethod)reader.ReadByte();
        int rawSize = reader.ReadInt32();
        int compSize = reader.ReadInt32();
        byte dedupFlag = reader.ReadByte();
        if (dedupFlag != 0)
            throw new InvalidDataException("Unexpected dedup reference in continuous solid payload.");

        byte[] payload = reader.ReadBytes(compSize);
        if (encryption != null)
            payload = encryption.Decrypt(payload);
        byte[] raw;
        if (method == CompressionMethod.Store)
        {
            raw = payload;
            // Store has no decoder to enforce rawSize, so the length is checked explicitly.
            if (raw.Length != rawSize)
                throw new InvalidDataException("Continuous solid store size mismatch.");
        }
        else
        {
            var decomp = GetDecompressor(method, zstdDecomp, brotliDecomp, lzmaDecomp, ppmdDecomp);
            raw = decomp.Decompress(payload, rawSize);
        }

        // The decompressed record holds inner frames, which SolidInnerCodec decodes into the
        // concatenated file bytes that callers then slice.
        return SolidInnerCodec.DecodeFramesToRaw(raw);
    }

    /// <summary>
    /// Reads encryption salt/nonce from header and returns a TonEncryption when the archive is encrypted and a password is set; otherwise null.
    /// </summary>
    private TonEncryption? SetupEncryption(TonHeader header, Action<string>? log)
    {
        // An unencrypted archive returns null, so later steps skip decryption entirely.
        if (!header.Flags.HasFlag(TonFlags.Encrypted))
            return null;

        if (string.IsNullOrEmpty(_options.Password))
            throw new InvalidOperationException("Archive is encrypted. Please provide a password.");

        var encryption = TonEncryption.FromPassword(_options.Password, header.Salt);
        // The password is checked against the header's nonce and tag before any table or block is
        // decrypted, so a wrong password fails early with a clear message.
        if (!encryption.VerifyPassword(header.Nonce, header.AuthTag))
            throw new InvalidOperationException("Incorrect password.");

        if (log != null)
            log("  Password verified.");

        return encryption;
    }

    private static List<TonFileEntry> ReadFileTable(
        Stream stream, BinaryReader reader, TonHeader header, TonEncryption? encryption)
    {
        // The table sits at FileTableOffset as a 4-byte uncompressed size followed by the
        // compressed bytes.
        stream.Position = (long)header.FileTableOffset;

        int uncompressedSize = reader.ReadInt32();
        // The header's compressed size includes that 4-byte prefix. Example: 1,028 leaves 1,024
        // bytes to read.
        int compressedSize = (int)header.FileTableCompressedSize - 4;
        byte[] tableData = reader.ReadBytes(compressedSize);

        if (encryption != null)
            tableData = encryption.Decrypt(tableData);

        // Table data is always Zstd
        var zstd = new ZstdAlgorithm();
        // The table is decompressed without the archive dictionary, after any decryption.
        byte[] decompressed = zstd.Decompress(tableData, uncompressedSize);

        return DeserializeFileTable(decompressed);
    }

    /// <summary>
    /// Store is not mapped here; callers handle it before asking for a decompressor.
    /// </summary>
    private static ICompressionAlgorithm GetDecompressor(
        CompressionMethod method, ZstdAlgorithm zstd, BrotliAlgorithm brotli,
        LzmaAlgorithm lzma, PpmdAlgorithm ppmd)
        => method switch
        {
            CompressionMethod.Zstd => zstd,
            CompressionMethod.Brotli => brotli,
            CompressionMethod.Lzma => lzma,
            CompressionMethod.Ppmd => ppmd,
            _ => throw new NotSupportedException($"Unknown method: {method}")
        };

    private static List<TonFileEntry> DeserializeFileTable(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms);

        // The table is a uint32 count followed by that many serialized entries. The count is cast
        // to int only for the initial capacity.
        uint count = reader.ReadUInt32();
        var entries = new List<TonFileEntry>((int)count);
        for (uint i = 0; i < count; i++)
            entries.Add(TonFileEntry.ReadFrom(reader));
        return entries;
    }

    /// <summary>
    /// Both the file name and the full relative path are tested against each pattern. An empty
    /// include list admits everything, and any exclude match wins. Example: include "*.txt" and
    /// exclude "notes.txt" reject docs/notes.txt.
    /// </summary>
    private bool ShouldExtract(string relativePath)
    {
        string fileName = Path.GetFileName(relativePath);

        if (_options.IncludePatterns.Count > 0)
        {
            bool included = false;
            foreach (var pat in _options.IncludePatterns)
            {
                if (MatchGlob(fileName, pat) || MatchGlob(relativePath, pat))
                {
                    included = true;
                    break;
                }
            }
            if (!included) return false;
        }

        foreach (var pat in _options.ExcludePatterns)
        {
            if (MatchGlob(fileName, pat) || MatchGlob(relativePath, pat))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only three forms are recognized: "*", a "*.ext" suffix, and an exact name, all
    /// case-insensitive. Example: "*.tar.gz" matches "a.TAR.GZ". Any other wildcard, such as "a*",
    /// is compared literally.
    /// </summary>
    internal static bool MatchGlob(string input, string pattern)
    {
        if (pattern == "*") return true;
        if (pattern.StartsWith("*."))
        {
            string ext = pattern[1..];
            return input.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
        }
        return input.Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }
}
