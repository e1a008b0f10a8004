/*
 * Lists groups of archive entries whose stored file hashes match, for display in a grid. Entries
 * without a hash are skipped, hashes are grouped as hex text ignoring case, and only groups with
 * two or more members become rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Ton.Core.Archive;
using Ton.Core.Format;

namespace WinTON;

public partial class DuplicateFinderWindow : Window
{
    private sealed class DupRow
    {
        public int Count { get; init; }
        public string HashHex { get; init; } = "";
        public string WastedDisplay { get; init; } = "";
        public string PathsDisplay { get; init; } = "";
    }

    public DuplicateFinderWindow(IReadOnlyList<TonFileEntry> entries)
    {
        InitializeComponent();
        if (entries.Count == 0)
        {
            SummaryBlock.Text = "No file entries to analyze.";
            return;
        }

        // Groups sort by total size times extra copies, so three 10-byte copies sort by 30 × 2 =
        // 60, while the row shows wasted as total minus the largest member, 30 − 10 = 20.
        var groups = entries
            .Where(e => e.FileHash is { Length: > 0 })
            .GroupBy(e => Convert.ToHexString(e.FileHash!), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .OrderByDescending(g => g.Sum(x => (long)x.OriginalSize) * (g.Count() - 1));

        var rows = groups.Select(g =>
        {
            long total = g.Sum(x => (long)x.OriginalSize);
            long maxSz = g.Max(x => (long)x.OriginalSize);
            long wasted = total - maxSz;
            // Paths are joined in case-insensitive order, so a group's text does not depend on
            // entry order in the archive.
            var pathList = string.Join("; ", g.Select(x => x.RelativePath).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            return new DupRow
            {
                HashHex = g.Key.ToLowerInvariant(),
                Count = g.Count(),
                WastedDisplay = TonArchiveWriter.FormatSize(wasted),
                PathsDisplay = pathList
            };
        }).ToList();

        SummaryBlock.Text = rows.Count == 0
            ? "No duplicate content (by SHA-256) detected in this archive."
            : string.Format(CultureInfo.InvariantCulture,
                "Found {0} duplicate hash group(s) by uncompressed payload hash. “Wasted” is approximate extra uncompressed bytes if only one copy were kept.",
                rows.Count);
        Grid.ItemsSource = rows;
    }
}
