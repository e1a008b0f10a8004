/*
 * Tunes a shared TonCompressOptions in place from its StrategyProfile, so it must run before the
 * options are read by compression. Fast and Balanced only lower or raise a few limits,
 * MaximumRatio forces large windows and dictionaries, and Automatic (also any unlisted profile
 * value) samples the planned files and picks one of four presets. In automatic mode, each sampled
 * file gets a prefix-entropy reading limited to SampleBytes, an extension check and an
 * already-compressed check. Every choice is reported once through the log callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ton.Core.Format;

namespace Ton.Core.Archive;

/// <summary>
/// Applies <see cref="ArchiveCompressionStrategyProfile"/> tuning after the on-disk plan is built.
/// Automatic mode samples prefix entropy across the plan without extra file reads outside a fixed sample budget.
/// </summary>
public static class CompressionProfileAnalyzer
{
    /// <summary>
    /// The sample is spread over the whole list rather than taken from its start, so a 1,000-file
    /// plan is judged by 36 evenly spaced files.
    /// </summary>
    private const int MaxSampleFiles = 36;
    private const int SampleBytes = 48 * 1024;

    public static void ApplyStrategy(TonCompressOptions options, IReadOnlyList<string> files, long totalPlanBytes,
        Action<string> log, CancellationToken ct)
    {
        switch (options.StrategyProfile)
        {
            case ArchiveCompressionStrategyProfile.Fast:
                // Math.Min only ever lowers these values, so a caller who already chose something
                // smaller keeps it.
                options.Level = Math.Min(options.Level, 6);
                options.BrotliWindowBits = Math.Min(options.BrotliWindowBits, 22);
                options.FastEntropyPrescreen = true;
                options.SolidUseAdaptiveAlgorithms = true;
                options.LzmaDictionarySize = Math.Min(options.LzmaDictionarySize, 1 << 20);
                log("Strategy profile: Fast — capped level/window, quick entropy prescreen.");
                break;

            case ArchiveCompressionStrategyProfile.Balanced:
                options.BrotliWindowBits = Math.Max(options.BrotliWindowBits, 22);
                options.FastEntropyPrescreen = true;
                log("Strategy profile: Balanced — default adaptive codecs, window 22+.");
                break;

            case ArchiveCompressionStrategyProfile.MaximumRatio:
                ApplyMaximumPreset(options, log);
                break;

            case ArchiveCompressionStrategyProfile.Automatic:
            default:
                // An empty plan leaves the options untouched.
                if (files.Count == 0)
                    break;
                ApplyAutomaticSample(options, files, totalPlanBytes, log, ct);
                break;
        }
    }

    private static void ApplyMaximumPreset(TonCompressOptions options, Action<string> log)
    {
        options.Level = Math.Max(options.Level, 16);
        options.BrotliWindowBits = 24;
        // Pins the dictionary between 4 MiB and 128 MiB, whatever the caller set.
        options.LzmaDictionarySize = Math.Clamp(options.LzmaDictionarySize, 1 << 22, 128 << 20);
        // A null window log is treated as 27, so the result is at least 27.
        options.ZstdWindowLog = Math.Max(options.ZstdWindowLog ?? 27, 27);
        options.ZstdChainLog ??= 24;
        options.ZstdHashLog ??= 25;
        options.ZstdTargetLength ??= 64;
        options.FastEntropyPrescreen = true;

        // Only an Auto method is steered to Zstd-only solid blocks; an explicit method is left
        // alone.
        if (options.Method == CompressionMethod.Auto)
            options.SolidUseAdaptiveAlgorithms = false;

        log(
            "Strategy profile: Maximum ratio — large windows/dictionaries; when Method is Auto, solid uses Zstd-only.");
    }

    private static void ApplyAutomaticSample(TonCompressOptions options, IReadOnlyList<string> files,
        long totalPlanBytes, Action<string> log, CancellationToken ct)
    {
        var count = files.Count;
        // Under four files the sample says too little, so options stay as they are.
        if (count < 4)
            return;

        var sampleN = Math.Min(MaxSampleFiles, count);
        double sumEnt = 0;
        var measured = 0;
        var textLike = 0;
        var alreadyCompressed = 0;

        for (var i = 0; i < sampleN; i++)
        {
            if ((i & 7) == 0)
                ct.ThrowIfCancellationRequested();

            // Evenly spaced index, for example 100 files and 36 samples: i = 35 gives 3500 / 36 =
            // 97. The long product avoids int overflow, and idx stays below count because i <
            // sampleN.
            var idx = (int)((long)i * count / sampleN);
            var f = files[idx];
            var h = SimilarityFingerprint.PrefixEntropy(f, SampleBytes);
            sumEnt += h;
            measured++;

            var ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext is ".txt" or ".xml" or ".log" or ".yml" or ".json" or ".html" or ".yaml" or ".cs" or ".js" or ".ts"
                or ".md")
                textLike++;

            if (Preprocessing.FileTypeDetector.IsAlreadyCompressed(f))
                alreadyCompressed++;
        }

        // Math.Max only guards the division; every sampled file is measured, so measured equals
        // sampleN here.
        var avgEnt = sumEnt / Math.Max(1, measured);
        var textFrac = textLike / (double)sampleN;
        var mediaFrac = alreadyCompressed / (double)sampleN;
        // An unknown or zero plan size makes avgSz 0, which then passes both small-file tests
        // below.
        var avgSz = totalPlanBytes > 0 ? totalPlanBytes / (double)count : 0;

        // Media / pre-packed corpora: modest Brotli window, fast prescreen.
        if (mediaFrac >= 0.55 && avgEnt >= 7.35)
        {
            // The branches are tried in order and the first match returns, so a media-heavy plan
            // never reaches the text or small-file presets.
            options.BrotliWindowBits = Math.Min(options.BrotliWindowBits, 22);
            options.FastEntropyPrescreen = true;
            log(
                $"Profile analysis: media-heavy / high entropy (avg {avgEnt:F2} b/B) — quick prescreen, modest Brotli window.");
            return;
        }

        // For example, 13 text files among 36 samples gives 0.361, which clears the 0.35
        // threshold.
        if (textFrac >= 0.35 && avgEnt < 7.0 && avgSz < 512 * 1024)
        {
            options.BrotliWindowBits = Math.Max(options.BrotliWindowBits, 24);
            options.LzmaDictionarySize = Math.Max(options.LzmaDictionarySize, (1 << 20) * 8);
            options.ZstdWindowLog ??= 27;
            options.ZstdChainLog ??= 24;
            options.ZstdTargetLength ??= 48;
            options.FastEntropyPrescreen = true;
            if (options.Method == CompressionMethod.Auto)
                options.SolidUseAdaptiveAlgorithms = false;

            log(
                $"Profile analysis: text-like corpus (avg entropy {avgEnt:F2}, many small files) — large windows, solid prefers Zstd-only when Auto.");
            return;
        }

        // Uses the full file count, not the sample, so the plan needs at least 500 entries
        // averaging under 32 KiB.
        if (count >= 500 && avgSz < 32 * 1024)
        {
            options.ZstdWindowLog ??= 27;
            options.FastEntropyPrescreen = true;
            log(
                $"Profile analysis: very many small files ({count:N0}) — long-distance Zstd bias, fast prescreen.");
            return;
        }

        // Fallback when no preset matched: only raises the Brotli window to at least 22.
        options.BrotliWindowBits = Math.Max(options.BrotliWindowBits, 22);
        log(
            $"Profile analysis: mixed data (avg entropy {avgEnt:F2}) — balanced adaptive codecs.");
    }
}
