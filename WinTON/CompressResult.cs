/*
 * Describes one compress request and supplies the defaults it starts from. GuessOutputPathForPaths
 * puts an archive path next to the selection, falling back to a common parent folder found by
 * FindCommonParentDirectory and IsSameOrUnder. CreateForShellQuickCompress filters the selected
 * paths, reads the saved shell profile, and fills the options from it or from built-in values.
 * GetPathForExplorerSelection maps a finished archive path to a file that exists on disk, so split
 * output can still be highlighted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ton.Core.Archive;
using Ton.Core.Format;

namespace WinTON;

public sealed class CompressResult
{
    public required string OutputPath { get; init; }
    public required List<string> InputPaths { get; init; }
    public required TonCompressOptions Options { get; init; }
    public string? SplitSizeText { get; init; }
    public bool DeleteSourceAfterSuccess { get; init; }
    public bool TestArchiveWhenDone { get; init; }
    /// <summary>
    /// Unlike the other completion flags, this one defaults to true, so a request built without
    /// setting it opens the archive afterwards.
    /// </summary>
    public bool OpenArchiveWhenDone { get; init; } = true;
    public bool OpenExplorerWhenDone { get; init; }
    public bool SetArchiveReadOnlyWhenDone { get; init; }

    /// <summary>File Explorer <c>/select,</c> target: base <c>.ton</c> path, or first split file (<c>.ton.001</c>).</summary>
    public static string GetPathForExplorerSelection(string outputTonPath)
    {
        string full = Path.GetFullPath(outputTonPath);
        if (File.Exists(full))
            return full;
        // Split output has no base file; for C:\out\a.ton the first part checked is
        // C:\out\a.ton.001.
        string first = full + ".001";
        if (File.Exists(first))
            return Path.GetFullPath(first);
        // When neither the base file nor the first part exists, the full base path is still
        // returned, so callers always get a non-empty path.
        return full;
    }

    /// <summary>Default output <c>.ton</c> path from the current file/folder selection (single item or common parent).</summary>
    public static string GuessOutputPathForPaths(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
            return Path.Combine(Environment.CurrentDirectory, "archive.ton");
        // Paths that exist neither as file nor folder are dropped before counting, so a list of
        // only missing paths falls back like an empty one.
        var full = paths.Select(Path.GetFullPath).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (full.Count == 0)
            return Path.Combine(Environment.CurrentDirectory, "archive.ton");
        if (full.Count == 1)
        {
            var p = full[0];
            if (Directory.Exists(p))
            {
                // Trailing separators are trimmed so GetDirectoryName and GetFileName see the
                // folder itself: C:\docs\photos\ gives parent C:\docs and leaf photos, hence
                // C:\docs\photos.ton.
                var trimmed = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var parent = Path.GetDirectoryName(trimmed);
                // A folder with no parent directory falls back to its path root.
                if (string.IsNullOrEmpty(parent))
                    parent = Path.GetPathRoot(p);
                var leaf = Path.GetFileName(trimmed);
                if (string.IsNullOrEmpty(leaf))
                    leaf = "archive";
                return Path.Combine(parent, leaf + ".ton");
            }

            // A single file keeps its folder and swaps its extension: C:\docs\report.pdf becomes
            // C:\docs\report.ton.
            var dir = Path.GetDirectoryName(p) ?? "";
            var baseName = Path.GetFileNameWithoutExtension(p);
            if (string.IsNullOrEmpty(baseName))
                baseName = "archive";
            return Path.Combine(dir, baseName + ".ton");
        }

        // For several items, such as C:\data\a.txt and C:\data\sub\b.txt, the common parent is
        // C:\data, giving C:\data\Archive.ton.
        var common = FindCommonParentDirectory(full);
        if (string.IsNullOrEmpty(common))
        {
            // With no common ancestor, the archive goes beside the first item, or into the current
            // directory if that item has no parent folder.
            var fallback = Path.GetDirectoryName(full[0]);
            var dir = fallback ?? Environment.CurrentDirectory;
            return Path.Combine(dir, "Archive.ton");
        }

        return Path.Combine(common, "Archive.ton");
    }

    /// <summary>Builds a default compress request for the classic shell menu from merged “Balanced” + shell profile compress options.</summary>
    public static CompressResult? CreateForShellQuickCompress(IReadOnlyList<string> paths)
    {
        var inputPaths = paths.Where(s => !string.IsNullOrWhiteSpace(s)).Select(Path.GetFullPath)
            .Where(p => File.Exists(p) || Directory.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (inputPaths.Count == 0)
            return null;

        var prof = ShellProfileStore.TryLoad();
        // A missing profile or a thread count of zero or less falls back to the processor count.
        var threads = prof?.Threads is > 0 and var t ? t : Environment.ProcessorCount;
        // The level is clamped to 1..22 only when a profile exists (30 becomes 22, 0 becomes 1);
        // without a profile every option takes the literal default shown, including level 6 and
        // LZMA.
        return new CompressResult
        {
            OutputPath = GuessOutputPathForPaths(inputPaths),
            InputPaths = inputPaths,
            Options = new TonCompressOptions
            {
                Method = prof?.MethodEnum ?? CompressionMethod.Lzma,
                Level = prof is { } ? Math.Clamp(prof.Level, 1, 22) : 6,
                Threads = threads,
                Recursive = prof?.Recursive ?? true,
                Solid = prof?.Solid ?? false,
                StripMetadata = prof?.StripMetadata ?? false,
                StripTimestamps = prof?.StripTimestamps ?? false,
                EnableDedup = prof?.EnableDedup ?? false,
                TrainDictionary = prof?.TrainDictionary ?? false,
                EnableNestedDeflateRecompress = prof?.EnableNestedDeflateRecompress ?? false,
                StrategyProfile = prof?.StrategyProfileEnum ?? ArchiveCompressionStrategyProfile.Balanced
            },
            SplitSizeText = null
        };
    }

    /// <summary>Longest common ancestor folder of file and directory outputs in <paramref name="fullPaths"/> (already full paths).</summary>
    private static string? FindCommonParentDirectory(IReadOnlyList<string> fullPaths)
    {
        if (fullPaths.Count == 0)
            return "";
        // Each file contributes its containing folder and each folder contributes itself; empty
        // results are discarded.
        var dirs = fullPaths
            .Select(p =>
            {
                var full = Path.GetFullPath(p);
                if (Directory.Exists(full))
                    return full;
                return Path.GetDirectoryName(full) ?? "";
            })
            .Where(d => d.Length > 0)
            .ToList();
        if (dirs.Count == 0)
            return "";
        var first = dirs[0];
        // Each further folder narrows the candidate: while a folder is neither the candidate nor
        // below it, the candidate climbs one level, and reaching a level with no parent returns
        // empty. For C:\x and C:\y the candidate climbs from C:\x to C:\.
        foreach (var d in dirs.Skip(1))
        {
            while (!IsSameOrUnder(d, first))
            {
                first = Path.GetDirectoryName(first.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "";
                if (first.Length == 0)
                    return "";
            }
        }

        return first;
    }

    /// <summary>
    /// Compares case-insensitively; appending a separator before the prefix test stops C:\data from
    /// matching C:\database.
    /// </summary>
    private static bool IsSameOrUnder(string path, string directory)
    {
        var trimmedPath = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var trimmedDir = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (trimmedPath.Equals(trimmedDir, StringComparison.OrdinalIgnoreCase))
            return true;
        return path.StartsWith(trimmedDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
