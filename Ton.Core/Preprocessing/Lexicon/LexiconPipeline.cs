/*
 * Shrinks a batch of files before archiving by replacing repeated content with short private-use
 * tokens and recording every substitution in two JSON key files. Run reads each existing,
 * non-virtual file once and keeps its size and hash. It then runs a word pass: UTF-8 text is
 * scanned in parallel for repeated identifier runs and repeated lines or paragraphs, and the
 * candidates that pay for their own word-list entry get one-character tokens, replaced longest
 * first. A pattern pass follows. Each round picks the byte sequence with the best estimated saving
 * across text bodies, binary bodies and the serialized word list, and replaces it everywhere under
 * a fresh token. The transformed bodies are returned together with both key files.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Ton.Core.Archive;
using Ton.Core.Integrity;

namespace Ton.Core.Preprocessing.Lexicon;

public static class LexiconPipeline
{
    /// <summary>
    /// Compact output with null members omitted keeps the two key files that are stored beside the
    /// data small.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Matches two or more consecutive LF or CRLF line breaks, so text is split into paragraphs at
    /// blank lines.
    /// </summary>
    private static readonly Regex ParagraphSplit = new(@"(?:\r?\n){2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Throws on invalid bytes, so files that are not UTF-8 text stay out of the word pass and are
    /// not rewritten with replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Bounds, in UTF-16 chars, for a line or paragraph to be counted as a flexible token. The
    /// lower bound is also the minimum length in QualifiesFlexibleWord.
    /// </summary>
    private const int MinFlexibleTokenChars = 7;
    private const int MaxFlexibleTokenChars = 4096;
    /// <summary>
    /// Cost in bytes of one emitted token. Both the word-savings formula and the pattern gain
    /// formula charge this much per match.
    /// </summary>
    private const int WordTokenUtf8Length = 3;

    /// <summary>
    /// Output of Run; all dictionaries are keyed case-insensitively by full path.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// Final bodies of every file that was read, plus two virtual entries: the word key and the
        /// pattern key.
        /// </summary>
        public required Dictionary<string, byte[]> TransformedByFullPath { get; init; }
        /// <summary>
        /// Length and HashEngine hash of each file's untouched bytes, taken before any
        /// substitution.
        /// </summary>
        public required Dictionary<string, (long Size, byte[] Sha)> OriginalMetaByFullPath { get; init; }
        public required byte[] WordKeyUtf8 { get; init; }
        public required byte[] PatternKeyUtf8 { get; init; }
    }

    /// <summary>
    /// Apply iterative token/pattern reduction (like stackable `.tar.gz` codecs) with private-use
    /// Unicode tokens (never emitted by normal NLP text paths). Patterns stay UTF-8 bytewise matched.
    /// </summary>
    public static Result Run(
        IReadOnlyList<string> fullPaths,
        string basePath,
        TonCompressOptions options,
        Action<string> log,
        CancellationToken ct,
        IProgress<ArchiveProgress>? prog)
    {
        // Progress bands: preparation uses 0.02–0.10, analysis 0.12, the word replacement
        // 0.22–0.35, the pattern phases 0.38–0.72, and finalization 0.75.
        var fileCount = fullPaths.Count;
        void Report(string status, double? task = null, double? overall = null)
        {
            prog?.Report(new ArchiveProgress(status, task, overall));
        }

        var originals = new Dictionary<string, (long, byte[])>(StringComparer.OrdinalIgnoreCase);
        var work = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        Report("Preparing content…", 0, 0.02);
        for (var fileIndex = 0; fileIndex < fileCount; fileIndex++)
        {
            ct.ThrowIfCancellationRequested();
            var fp = fullPaths[fileIndex];
            // Virtual paths and files that no longer exist get no entry in originals or work, so
            // every later stage skips them.
            if (LexiconConstants.IsVirtualPath(fp) || !new FileInfo(fp).Exists)
            {
                continue;
            }

            var original = File.ReadAllBytes(fp);
            originals[fp] = (original.Length, HashEngine.Hash(original));
            work[fp] = original;
            Report($"Preparing content {fileIndex + 1}/{fileCount}", (fileIndex + 1.0) / Math.Max(1, fileCount),
                0.02 + 0.08 * (fileIndex + 1.0) / Math.Max(1, fileCount));
        }

        Report("Analyzing content…", 0, 0.12);
        // The floor of 6 always wins over a smaller option value; the option can only raise the
        // minimum identifier length.
        var alphaMin = Math.Max(6, Math.Max(2, options.LexiconMinWordLength));
        // Shared by all parallel workers; AddOrUpdate makes the per-key increments atomic.
        var counts = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        Parallel.ForEach(
            fullPaths.Where(p => !LexiconConstants.IsVirtualPath(p)),
            new ParallelOptions { CancellationToken = ct },
            fp =>
            {
                // Only files that pass the word-pass filter and were actually read are scanned.
                if (!LexiconTextFilter.IsWordPassEligible(fp) || !work.TryGetValue(fp, out var rawBytes))
                {
                    return;
                }

                string text;
                try
                {
                    // Non-UTF-8 bodies throw here and are left out of counting. The replacement
                    // loop below skips the same files, so their bytes are untouched by the word
                    // pass.
                    text = StrictUtf8.GetString(rawBytes);
                }
                catch
                {
                    return;
                }

                CollectFlexibleLineTokens(text, counts);
                // Counts maximal runs of at least alphaMin ASCII word characters. A shorter run
                // inside a longer one is not counted separately.
                foreach (Match m in Regex.Matches(text, $"[A-Za-z0-9_]{{{alphaMin},}}", RegexOptions.CultureInvariant))
                {
                    var word = m.Value;
                    counts.AddOrUpdate(word, 1, (_, c) => c + 1);
                }
            });

        // Negative option values are treated as zero.
        var minNetWord = Math.Max(0, options.LexiconMinWordNetSavingsBytes);
        // Each candidate must pass the occurrence and length rules and must also save at least
        // minNetWord bytes after paying for its word-list entry. Sorting longest first lets a
        // longer selected string be replaced before any shorter selected string it contains.
        // Otherwise the shorter replacement would break the longer string's matches.
        var selected = counts
            .Where(kv => QualifiesWordCandidate(kv.Key, kv.Value))
            .Where(kv => NetWordPayloadSavings(kv.Key, kv.Value) >= minNetWord)
            .OrderByDescending(kv => kv.Key.Length)
            .Select(kv => kv.Key)
            .ToList();

        var wordTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        var privateSlot = 0;
        foreach (var word in selected)
        {
            // Because selection is sorted by length, hitting the slot cap drops the shortest
            // candidates.
            if (privateSlot >= 0x900)
            {
                break;
            }

            // Slots are capped at 0x900 so the sentinel tops out at 0xF8FF and never leaves the
            // private-use area for real characters. Every such char encodes to 3 UTF-8 bytes, which
            // is what WordTokenUtf8Length assumes.
            var sentinel = (char)(LexiconConstants.WordTokenStart + privateSlot++);
            wordTokens[word] = sentinel.ToString();
        }

        Report("Optimization pass…", 0, 0.22);
        var done = 0;
        foreach (var fp in fullPaths.Where(p => !LexiconConstants.IsVirtualPath(p)))
        {
            ct.ThrowIfCancellationRequested();
            if (!LexiconTextFilter.IsWordPassEligible(fp) || !work.TryGetValue(fp, out var bytes))
            {
                done++;
                continue;
            }

            string text;
            try
            {
                text = StrictUtf8.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                done++;
                continue;
            }

            // Follows the longest-first order of selected. Words past the slot cap have no token
            // and are skipped.
            foreach (var w in selected)
            {
                if (!wordTokens.TryGetValue(w, out var tok))
                {
                    continue;
                }

                text = text.Replace(w, tok, StringComparison.Ordinal);
            }

            // Re-encoded with the non-throwing encoder. Each token adds 3 bytes in place of the
            // word's bytes.
            work[fp] = Encoding.UTF8.GetBytes(text);
            done++;
            Report($"Optimization pass — file {done}", (double)done / Math.Max(1, fileCount), 0.22 + 0.13 * done / Math.Max(1, fileCount));
        }

        var wordFile = new LexiconWordListFile
        {
            Words = wordTokens.Select(kv => new LexiconWordEntry { Word = kv.Key, Token = kv.Value }).ToList()
        };
        // The word list is serialized before the pattern pass, so it can be pattern-reduced like
        // any other text body.
        var wordKeyBytes = JsonSerializer.SerializeToUtf8Bytes(wordFile, JsonOpts);

        var plannedRounds = new List<LexiconPatternRound>();
        // Starts from the word-pass bodies and adds the word list under its virtual path. From
        // here on the word key is treated like a file.
        var patternWork = new Dictionary<string, byte[]>(work, StringComparer.OrdinalIgnoreCase);
        patternWork[LexiconConstants.VirtualPathFor(LexiconConstants.WordKeyRelativePath)] = wordKeyBytes.ToArray();

        var roundPlanMin = Math.Max(1, options.LexiconMinPatternGainBytes);
        // The round plan is measured over every body, the word list included. The minimum gain
        // passed in is at least 1 byte.
        var (patternMaxRounds, patternMinGain) = EstimatePatternRoundPlan(patternWork.Values.ToArray(), options, roundPlanMin, ct);

        var wordKeyPath = LexiconConstants.VirtualPathFor(LexiconConstants.WordKeyRelativePath);

        RunPatternMacroPhases(
            patternWork,
            plannedRounds,
            textPhasePath: path => string.Equals(path, wordKeyPath, StringComparison.OrdinalIgnoreCase) ||
                                  LexiconPatternFileFilter.IsTextPatternSource(path),
            binaryPhasePath: LexiconPatternFileFilter.IsBinaryPatternSource,
            maxRounds: patternMaxRounds,
            minGain: patternMinGain,
            patternLenCount: PatternLengths.Length,
            options: options,
            ct: ct,
            report: Report,
            progStart: 0.38,
            progSpan: 0.34);

        // Serialized after all rounds, so the pattern key itself is never substituted.
        var patternKeyBytes = JsonSerializer.SerializeToUtf8Bytes(new LexiconPatternListFile { Rounds = plannedRounds }, JsonOpts);

        var transformed = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Virtual entries are excluded here and added back explicitly below.
        foreach (var kv in patternWork.Where(kv => !LexiconConstants.IsVirtualPath(kv.Key)))
        {
            transformed[kv.Key] = kv.Value;
        }

        // This is the word list after pattern substitution. It may no longer parse as JSON until
        // the recorded pattern rounds are reversed on it, like any file.
        transformed[LexiconConstants.VirtualPathFor(LexiconConstants.WordKeyRelativePath)] =
            patternWork[LexiconConstants.VirtualPathFor(LexiconConstants.WordKeyRelativePath)].ToArray();
        transformed[LexiconConstants.VirtualPathFor(LexiconConstants.PatternKeyRelativePath)] = patternKeyBytes;

        log($"Adaptive preprocessing applied: {plannedRounds.Count} optimization round(s).");

        Report("Finalizing preprocessing…", 1, 0.75);
        return new Result
        {
            TransformedByFullPath = transformed,
            OriginalMetaByFullPath = originals,
            WordKeyUtf8 = transformed[LexiconConstants.VirtualPathFor(LexiconConstants.WordKeyRelativePath)],
            PatternKeyUtf8 = patternKeyBytes
        };
    }

    /// <summary>
    /// Returns true when any character is outside ASCII letters, digits and underscore. Whitespace
    /// is one such character. Pure identifier strings and the empty string return false, so they
    /// fall under the plain-word rules instead.
    /// </summary>
    private static bool IsFlexibleToken(string key)
    {
        foreach (var ch in key)
        {
            if (char.IsWhiteSpace(ch))
            {
                return true;
            }

            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '_'))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts two kinds of candidates in one text. Paragraphs are trimmed blocks between blank
    /// lines. Lines come from a split on every CR or LF with empty entries removed, and are not
    /// trimmed, so leading indentation stays part of the key. Both kinds must be 7–4096 chars long
    /// and contain at least one non-identifier character.
    /// </summary>
    private static void CollectFlexibleLineTokens(string text, ConcurrentDictionary<string, int> counts)
    {
        foreach (var raw in ParagraphSplit.Split(text))
        {
            var line = raw.Trim();
            if (line.Length is < MinFlexibleTokenChars or > MaxFlexibleTokenChars)
            {
                continue;
            }

            if (!IsFlexibleToken(line))
            {
                continue;
            }

            counts.AddOrUpdate(line, 1, (_, c) => c + 1);
        }

        foreach (var raw in text.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length is < MinFlexibleTokenChars or > MaxFlexibleTokenChars)
            {
                continue;
            }

            if (!IsFlexibleToken(line))
            {
                continue;
            }

            counts.AddOrUpdate(line, 1, (_, c) => c + 1);
        }
    }

    /// <summary>
    /// Plain identifiers qualify with 3+ occurrences at 6+ chars, or with 2+ occurrences at 12+
    /// chars. For example, a 10-char word seen twice does not qualify.
    /// </summary>
    private static bool QualifiesForLexiconWord(int utf16Length, int occurrences) =>
        (occurrences >= 3 && utf16Length >= 6) || (occurrences >= 2 && utf16Length >= 12);

    /// <summary>
    /// Flexible strings need more repeats than plain words: 4+ occurrences at 7+ chars, or 3+ at
    /// 32+ chars.
    /// </summary>
    private static bool QualifiesFlexibleWord(string key, int occurrences) =>
        (occurrences >= 4 && key.Length >= MinFlexibleTokenChars) || (occurrences >= 3 && key.Length >= 32);

    private static bool QualifiesWordCandidate(string key, int occurrences)
    {
        if (IsFlexibleToken(key))
        {
            return QualifiesFlexibleWord(key, occurrences);
        }

        return QualifiesForLexiconWord(key.Length, occurrences);
    }

    private static int EstimateWordListJsonEntryBytes(string word)
    {
        var escape = 0;
        foreach (var ch in word)
        {
            if (ch == '"' || ch == '\\')
            {
                escape += 2;
            }
            else if (ch < ' ')
            {
                escape += 5;
            }
        }

        return 18 + Encoding.UTF8.GetByteCount(word) + escape;
    }

    /// <summary>
    /// Saving equals bytes removed per occurrence times occurrences, minus the entry cost. For
    /// example, "configuration" (13 bytes) seen 10 times gives (13−3)·10 − (18+13) = 69.
    /// </summary>
    private static long NetWordPayloadSavings(string word, int occurrences)
    {
        var u = Encoding.UTF8.GetByteCount(word);
        if (u <= WordTokenUtf8Length)
        {
            // A word of 3 bytes or fewer can never save anything. long.MinValue makes it fail any
            // threshold of zero or more.
            return long.MinValue;
        }

        return ((long)(u - WordTokenUtf8Length) * occurrences) - EstimateWordListJsonEntryBytes(word);
    }

    /// <summary>
    /// Runs a text phase, then a binary phase, then a second "polish" binary phase only when the
    /// first binary phase added at least one round. Each phase gets its own round budget and
    /// early-exit state, so up to three times maxRounds rounds can be recorded. The progress span
    /// is split 42% / 36% / 22% between them.
    /// </summary>
    private static void RunPatternMacroPhases(
        Dictionary<string, byte[]> patternWork,
        List<LexiconPatternRound> patternRounds,
        Func<string, bool> textPhasePath,
        Func<string, bool> binaryPhasePath,
        int maxRounds,
        int minGain,
        int patternLenCount,
        TonCompressOptions options,
        CancellationToken ct,
        Action<string, double?, double?> report,
        double progStart,
        double progSpan)
    {
        RunPatternMacroPhase(
            patternWork, patternRounds, textPhasePath, maxRounds, minGain, patternLenCount, options, ct, report,
            progStart, progStart + progSpan * 0.42d, "text");

        if (RunPatternMacroPhase(
                patternWork, patternRounds, binaryPhasePath, maxRounds, minGain, patternLenCount, options, ct, report,
                progStart + progSpan * 0.42d, progStart + progSpan * 0.78d, "binary") > 0)
        {
            RunPatternMacroPhase(
                patternWork, patternRounds, binaryPhasePath, maxRounds, minGain, patternLenCount, options, ct, report,
                progStart + progSpan * 0.78d, progStart + progSpan, "binary polish");
        }
    }

    /// <summary>
    /// Each round picks the best pattern among the included bodies, records it with the next free
    /// token and replaces it in every body. Rounds stop when no pattern reaches minGain, when the
    /// token would not be shorter than the pattern, or when savings fall off. Returns the number of
    /// rounds this phase added.
    /// </summary>
    private static int RunPatternMacroPhase(
        Dictionary<string, byte[]> patternWork,
        List<LexiconPatternRound> patternRounds,
        Func<string, bool> pathIncluded,
        int maxRounds,
        int minGain,
        int patternLenCount,
        TonCompressOptions options,
        CancellationToken ct,
        Action<string, double?, double?> report,
        double progressSegmentStart,
        double progressSegmentEnd,
        string phaseLabel)
    {
        var phaseRoundsApplied = 0;
        var bestSaved = 0;
        var lastWin = 0;
        // The tiny floor avoids a zero-width progress segment.
        var segSpan = Math.Max(1e-6d, progressSegmentEnd - progressSegmentStart);
        for (var round = 0; round < maxRounds; round++)
        {
            ct.ThrowIfCancellationRequested();
            // Recomputed each round from the current keys. The bodies read below already include
            // the substitutions from earlier rounds.
            var eligiblePaths = patternWork.Keys.Where(pathIncluded).ToList();
            if (eligiblePaths.Count == 0)
            {
                break;
            }

            var roundBase = progressSegmentStart + (segSpan * ((double)round / Math.Max(1, maxRounds)));
            report($"Optimization pass ({phaseLabel}) — round {round + 1}/{maxRounds}", 0, roundBase);

            var bodies = eligiblePaths.Select(k => patternWork[k]).ToArray();
            if (!TryFindBestPattern(
                    BuildFrequencyScanBlobs(bodies, options),
                    bodies,
                    options,
                    minGain,
                    ct,
                    lenDone =>
                    {
                        report($"Optimization pass ({phaseLabel}) — round {round + 1}/{maxRounds}",
                            (double)lenDone / patternLenCount,
                            roundBase + (segSpan * ((double)lenDone / patternLenCount) / Math.Max(1, maxRounds)));
                    },
                    out var patternBytes,
                    out var saved))
            {
                break;
            }

            // Offsetting by the total number of recorded rounds, across all phases, gives every
            // round its own token character.
            var token = (char)(LexiconConstants.PatternTokenStart + patternRounds.Count);
            var tokenUtf8 = Encoding.UTF8.GetBytes(token.ToString());
            if (saved <= 0 || patternBytes.Length <= tokenUtf8.Length)
            {
                break;
            }

            patternRounds.Add(new LexiconPatternRound
            {
                Pattern = Convert.ToBase64String(patternBytes),
                Token = Convert.ToBase64String(tokenUtf8)
            });

            phaseRoundsApplied++;
            // Replacement runs over every body, not just those this phase included. A pattern
            // found in text also shrinks binary bodies and the word list.
            var keys = patternWork.Keys.ToList();
            if (keys.Count <= 2)
            {
                foreach (var key in keys)
                {
                    ct.ThrowIfCancellationRequested();
                    patternWork[key] = ReplaceNonOverlapping(
                        patternWork[key],
                        patternBytes,
                        tokenUtf8);
                }
            }
            else
            {
                // Results are collected separately and written back after the parallel loop, so
                // patternWork is not modified while workers read from it.
                var updated = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                Parallel.ForEach(keys, new ParallelOptions
                {
                    CancellationToken = ct,
                    MaxDegreeOfParallelism = Math.Max(1, options.Threads)
                }, key =>
                {
                    var pb = patternWork[key];
                    updated[key] = ReplaceNonOverlapping(pb, patternBytes, tokenUtf8);
                });
                foreach (var key in keys)
                {
                    patternWork[key] = updated[key];
                }
            }

            bestSaved = Math.Max(bestSaved, saved);

            // Dynamic early exit: stop when marginal savings drop sharply versus best so far.
            if (round >= 4)
            {
                // For example, with minGain 40, bestSaved 10000 and lastWin 2000, the floor is
                // max(80, 400, 400) = 400. A round saving 350 stops the phase.
                var relativeFloor = Math.Max(minGain * 2, Math.Max(bestSaved / 25, lastWin / 5));
                if (saved < relativeFloor)
                {
                    break;
                }
            }

            lastWin = saved;
        }

        return phaseRoundsApplied;
    }

    /// <summary>Small subset of blobs used only for frequency discovery (keeps macro phase usable on very large batches).</summary>
    private static List<byte[]> BuildFrequencyScanBlobs(
        byte[][] allFileBodies,
        TonCompressOptions options)
    {
        // The option values are clamped: 8–4000 samples, 2 KiB–512 KiB per sample, and a total of
        // 128 KiB–64 MiB.
        var maxSamples = Math.Clamp(options.LexiconPatternMaxFrequencySamples, 8, 4000);
        var sampleBytesPerBlob = Math.Clamp(options.LexiconPatternFrequencySampleBytesPerBlob, 2048, 512 * 1024);
        var totalBudget = Math.Clamp(options.LexiconPatternFrequencyTotalSampleBytes, 128L * 1024, 64L * 1024 * 1024);

        // Samples are prefixes of the bodies, taken in order, so later bodies and the tails of
        // long ones are not scanned for candidates.
        var scan = new List<byte[]>(Math.Min(maxSamples, Math.Max(16, allFileBodies.Length)));
        long copied = 0;
        foreach (var b in allFileBodies)
        {
            if (scan.Count >= maxSamples || copied >= totalBudget)
            {
                break;
            }

            if (b.Length < 2)
            {
                continue;
            }

            var take = Math.Min(b.Length, sampleBytesPerBlob);
            // While fewer than 16 slices are taken, a slice may still push the total past the
            // budget. After that, a slice that would overshoot ends the sampling.
            if (copied + take > totalBudget && scan.Count >= 16)
            {
                break;
            }

            var slice = new byte[take];
            Buffer.BlockCopy(b, 0, slice, 0, take);
            scan.Add(slice);
            copied += take;
        }

        if (scan.Count == 0)
        {
            foreach (var b in allFileBodies)
            {
                if (b.Length < 2)
                {
                    continue;
                }

                var take = Math.Min(b.Length, sampleBytesPerBlob);
                var slice = new byte[take];
                Buffer.BlockCopy(b, 0, slice, 0, take);
                scan.Add(slice);
                break;
            }
        }

        return scan;
    }

    private readonly record struct PatternRoundPlan(int MaxRounds, int MinGain);

    /// <summary>
    /// Chooses how many rounds a phase may run and the minimum gain per round. Both are scaled by
    /// the average body size and by how often 10-byte windows repeat inside the sampled bodies.
    /// </summary>
    private static PatternRoundPlan EstimatePatternRoundPlan(
        IReadOnlyList<byte[]> bodies,
        TonCompressOptions options,
        int minGain,
        CancellationToken ct)
    {
        // The user cap is limited to 1–32 rounds and bounds every estimate below.
        var hardMaxRounds = Math.Clamp(options.LexiconMaxPatternRounds, 1, 32);
        if (bodies.Count == 0)
        {
            return new PatternRoundPlan(hardMaxRounds, minGain);
        }

        long bytes = 0;
        long probes = 0;
        long dupProbes = 0;
        var sampleFiles = 0;
        var maxSample = Math.Min(256, bodies.Count);
        for (var si = 0; si < maxSample; si++)
        {
            if ((si & 15) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            // With more than 256 bodies, samples are spread evenly. For 1000 bodies, indices 0, 3,
            // 7, 11 … are taken.
            var i = maxSample == bodies.Count ? si : (int)((long)si * bodies.Count / maxSample);
            var b = bodies[i];
            if (b.Length < 10)
            {
                continue;
            }

            sampleFiles++;
            bytes += b.Length;
            // Only the first 64 KiB of each sample is probed, with 10-byte windows every 4 bytes.
            // Duplicates are counted within one file only, because seen is reset per body.
            var localN = Math.Min(65_536, b.Length);
            var seen = new HashSet<ulong>();
            for (var p = 0; p + 10 <= localN; p += 4)
            {
                var h = Fnv1A64(b.AsSpan(p, 10));
                probes++;
                if (!seen.Add(h))
                {
                    dupProbes++;
                }
            }
        }

        if (sampleFiles == 0)
        {
            return new PatternRoundPlan(hardMaxRounds, minGain);
        }

        var avgBytes = (double)bytes / sampleFiles;
        var dupRate = probes > 0 ? (double)dupProbes / probes : 0d;

        // Large average bodies get a modestly higher cap; highly repetitive prefixes earn extra rounds.
        var estimate = avgBytes switch
        {
            >= 16 * 1024 * 1024 => 15,
            >= 4 * 1024 * 1024 => 13,
            >= 1024 * 1024 => 12,
            >= 256 * 1024 => 10,
            _ => 8
        };
        // Adds up to 12 rounds for repetition. A 30% duplicate rate adds round(5.4) = 5, so a 1
        // MiB average gives 12 + 5 = 17 before the cap.
        estimate += Math.Clamp((int)Math.Round(dupRate * 18), 0, 12);
        if (sampleFiles >= 128)
        {
            estimate += 2;
        }

        // `hardMaxRounds` is derived from compressOptions above (LexiconMaxPatternRounds); estimate never exceeds that cap.
        var effectiveRounds = Math.Clamp(estimate, 1, Math.Min(32, hardMaxRounds));

        // The gain floor grows by 1 byte per 64 KiB of average body size. A 1 MiB average gives at
        // least 32 + 16 = 48 bytes.
        var effMinGain = Math.Max(minGain, 32 + (int)Math.Clamp(avgBytes / (64.0 * 1024d), 0, 4096));

        return new PatternRoundPlan(effectiveRounds, effMinGain);
    }

    /// <summary>
    /// 64-bit FNV-1a hash: each byte is XORed in and then multiplied by the FNV prime, with 64-bit
    /// wraparound.
    /// </summary>
    private static ulong Fnv1A64(ReadOnlySpan<byte> data)
    {
        ulong h = 1469598103934665603;
        foreach (var b in data)
        {
            h ^= b;
            h *= 1099511628211;
        }

        return h;
    }

    /// <summary>
    /// Tried longest first. Lengths of 3 bytes or less are skipped by TryFindBestPattern, but they
    /// still count in the progress total.
    /// </summary>
    private static readonly int[] PatternLengths =
        [96, 80, 72, 64, 56, 48, 40, 36, 32, 28, 24, 20, 18, 16, 14, 12, 10, 8, 6, 5, 4, 3, 2];

    /// <summary>
    /// Scoring uses a polynomial hash (64-bit wrap) when a window advances by one byte; each new hash is verified
    /// with <see cref="MemoryExtensions.SequenceEqual{T}(ReadOnlySpan{T}, ReadOnlySpan{T})"/> so collisions are harmless.
    ///
    /// Hashing every offsets for long patterns is O(blob × length) per length and can take minutes per round on
    /// large batches; a length-dependent stride subsamples starts so each length touches a capped number of
    /// windows while <see cref="CountNonOverlappingMatches(ReadOnlySpan{byte}, ReadOnlySpan{byte}, CancellationToken)"/>
    /// still verifies candidates on the full file bodies.
    /// </summary>
    private static bool TryFindBestPattern(
        List<byte[]> scanBlobs,
        byte[][] verifyBodies,
        TonCompressOptions options,
        int minGain,
        CancellationToken ct,
        Action<int>? lengthsCompleted,
        out byte[] bestPattern,
        out int bestGain)
    {
        // The defaults are returned whenever no qualifying pattern is found.
        bestPattern = Array.Empty<byte>();
        bestGain = 0;
        if (scanBlobs.Count == 0 || verifyBodies.Length == 0)
        {
            return false;
        }

        var topK = Math.Clamp(options.LexiconPatternTopCandidatesPerLength, 16, 2048);
        var hashedWindowBudgetPerLength = Math.Clamp(
            options.LexiconPatternMaxHashedWindowsPerLength,
            10_000L,
            20_000_000L);
        for (var li = 0; li < PatternLengths.Length; li++)
        {
            var len = PatternLengths[li];
            ct.ThrowIfCancellationRequested();
            // A pattern no longer than a token gains nothing per match, so these lengths only
            // advance progress.
            if (len <= WordTokenUtf8Length)
            {
                lengthsCompleted?.Invoke(li + 1);
                continue;
            }

            // For example, lengths 17–47 hash every second position, 48+ every fourth, and 4 bytes
            // every sixteenth.
            var strideForSampledHashing = len <= 4 ? 16 : len <= 8 ? 8 : len <= 16 ? 4 : len >= 48 ? 4 : 2;

            var freq = new Dictionary<ulong, (byte[] Pat, int Hits)>();
            long approxWindowIter = 0;
            // One budget is shared by all blobs for this length. When it runs out, the remaining
            // blobs are not sampled.
            var hashedBudget = hashedWindowBudgetPerLength;
            var stopFreq = false;

            void ConsiderSampledWindow(byte[] data, int pos, ulong hash)
            {
                if (stopFreq)
                {
                    return;
                }

                if (hashedBudget <= 0)
                {
                    stopFreq = true;
                    return;
                }

                hashedBudget--;
                var w = data.AsSpan(pos, len);
                // The first window seen for a hash stores its bytes. A later window with the same
                // hash but different bytes is ignored rather than counted.
                if (!freq.TryGetValue(hash, out var t))
                {
                    freq[hash] = (w.ToArray(), 1);
                    return;
                }

                if (!w.SequenceEqual(t.Pat))
                {
                    return;
                }

                freq[hash] = (t.Pat, t.Hits + 1);
            }

            foreach (var data in scanBlobs)
            {
                if (stopFreq)
                {
                    break;
                }

                var n = data.Length;
                if (n < len)
                {
                    continue;
                }

                var last = n - len;
                const ulong Base = 13787848793156543929UL;
                ulong hi = 1;
                // hi is Base to the power len−1: the weight of the outgoing byte when the window
                // slides.
                for (var k = 0; k < len - 1; k++)
                {
                    hi *= Base;
                }

                var cur = 0UL;
                for (var jj = 0; jj < len; jj++)
                {
                    cur = (cur * Base) + data[jj];
                }

                // The first window of each blob is always sampled, whatever the stride.
                ConsiderSampledWindow(data, 0, cur);

                for (var pos = 1; pos <= last; pos++)
                {
                    if (stopFreq)
                    {
                        break;
                    }

                    // The counter is shared across blobs, so cancellation is checked once per 8192
                    // positions overall.
                    if ((approxWindowIter++ & 8191) == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                    }

                    if (strideForSampledHashing > 1 && pos % strideForSampledHashing != 0)
                    {
                        // Skipped positions must still roll the hash, or the next sampled window's
                        // hash would be wrong.
                        var outBuf = data[pos - 1];
                        var inBuf = data[pos + len - 1];
                        cur = unchecked((cur - outBuf * hi) * Base + inBuf);
                        continue;
                    }

                    if (hashedBudget <= 0)
                    {
                        stopFreq = true;
                        break;
                    }

                    var outByte = data[pos - 1];
                    var inByte = data[pos + len - 1];
                    cur = unchecked((cur - outByte * hi) * Base + inByte);
                    ConsiderSampledWindow(data, pos, cur);
                }
            }

            if (freq.Count == 0)
            {
                lengthsCompleted?.Invoke(li + 1);
                continue;
            }

            // Sampled hits can include overlapping windows, so runs such as "aaaa…" score high
            // here. The non-overlapping recount below corrects for this.
            var ranked = TakeTopBySlidingHits(
                freq.Values,
                minSlidingHits: 3,
                tokenUtf8Len: WordTokenUtf8Length,
                topK);

            foreach (var frag in ranked)
            {
                ct.ThrowIfCancellationRequested();
                var pat = frag.Pat;
                var countAll = 0;
                foreach (var body in scanBlobs)
                {
                    if (body.Length >= pat.Length)
                    {
                        countAll += CountNonOverlappingMatches(body.AsSpan(), pat, ct);
                    }
                }

                if (countAll < 3)
                {
                    continue;
                }

                // For example, a 24-byte pattern matched 50 times gains 21 · 50 = 1050.
                var gain = (pat.Length - WordTokenUtf8Length) * countAll;
                // Requiring strict improvement means ties go to the longer length, which is tried
                // first.
                if (gain <= bestGain)
                {
                    continue;
                }

                bestGain = gain;
                bestPattern = pat;
            }

            lengthsCompleted?.Invoke(li + 1);
        }

        if (bestPattern.Length == 0)
        {
            return false;
        }

        // The final gain comes from full, non-overlapping counts over every included body.
        var total = 0;
        foreach (var body in verifyBodies)
        {
            total += CountNonOverlappingMatches(body.AsSpan(), bestPattern, ct);
        }

        bestGain = (bestPattern.Length - WordTokenUtf8Length) * total;
        return bestGain >= minGain;
    }

    /// <summary>
    /// Keeps the topK most frequent candidates with a min-heap keyed by hits. A candidate equal to
    /// the current minimum does not displace it. The result is sorted by hits, highest first.
    /// </summary>
    private static List<(byte[] Pat, int Hits)> TakeTopBySlidingHits(
        Dictionary<ulong, (byte[] Pat, int Hits)>.ValueCollection values,
        int minSlidingHits,
        int tokenUtf8Len,
        int topK)
    {
        var heap = new PriorityQueue<(byte[] Pat, int Hits), int>();
        foreach (var tup in values)
        {
            if (tup.Hits < minSlidingHits || tup.Pat.Length <= tokenUtf8Len)
            {
                continue;
            }

            if (heap.Count < topK)
            {
                heap.Enqueue((tup.Pat, tup.Hits), tup.Hits);
                continue;
            }

            heap.TryPeek(out _, out var worstHits);
            if (tup.Hits <= worstHits)
            {
                continue;
            }

            heap.Dequeue();
            heap.Enqueue((tup.Pat, tup.Hits), tup.Hits);
        }

        var list = new List<(byte[] Pat, int Hits)>(heap.Count);
        while (heap.TryDequeue(out var item, out _))
        {
            list.Add(item);
        }

        list.Sort((a, b) => b.Hits.CompareTo(a.Hits));
        return list;
    }

    /// <summary>
    /// Greedy left-to-right scan that jumps past each match. For example, "aa" is counted twice in
    /// "aaaaa". It uses the same rule as ReplaceNonOverlapping, so counted matches equal the
    /// replacements made.
    /// </summary>
    private static int CountNonOverlappingMatches(ReadOnlySpan<byte> data, ReadOnlySpan<byte> pattern, CancellationToken ct = default)
    {
        if (pattern.Length == 0 || data.Length < pattern.Length)
        {
            return 0;
        }

        var c = 0;
        var i = 0;
        long spin = 0;
        while (i <= data.Length - pattern.Length)
        {
            if ((++spin & 262_143) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            if (data.Slice(i, pattern.Length).SequenceEqual(pattern))
            {
                c++;
                i += pattern.Length;
            }
            else
            {
                i++;
            }
        }

        return c;
    }

    /// <summary>
    /// Contiguous-match search; comparing the first byte skips most positions cheaply.
    /// </summary>
    private static bool ContainsSubsequence(ReadOnlySpan<byte> hay, ReadOnlySpan<byte> pat)
    {
        if (pat.Length == 0 || hay.Length < pat.Length)
        {
            return false;
        }

        var scanEnd = hay.Length - pat.Length;
        for (var i = 0; i <= scanEnd; i++)
        {
            if (hay[i] != pat[0])
            {
                continue;
            }

            if (hay.Slice(i, pat.Length).SequenceEqual(pat))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Replace each non-overlapping occurrence of <paramref name="pattern"/> with <paramref name="replacement"/>.</summary>
    private static byte[] ReplaceNonOverlapping(
        byte[] data,
        ReadOnlySpan<byte> pattern,
        ReadOnlySpan<byte> replacement)
    {
        if (pattern.Length == 0 || data.Length < pattern.Length)
        {
            return data;
        }

        // When there is no match, the original array is returned unchanged and nothing is
        // allocated.
        if (!ContainsSubsequence(data, pattern))
        {
            return data;
        }

        using var ms = new MemoryStream(data.Length);
        var i = 0;
        // For example, "abcabcX" with pattern "abc" becomes token, token, "X". Bytes after the
        // last possible match start are copied by the tail loop.
        while (i <= data.Length - pattern.Length)
        {
            if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern))
            {
                ms.Write(replacement);
                i += pattern.Length;
            }
            else
            {
                ms.WriteByte(data[i++]);
            }
        }

        while (i < data.Length)
        {
            ms.WriteByte(data[i++]);
        }

        return ms.ToArray();
    }
}
