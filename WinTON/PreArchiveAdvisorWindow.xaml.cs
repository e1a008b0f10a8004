/*
 * A window that summarises a set of files and shows what the Automatic strategy picks for them.
 * Both buttons hand a path list to AnalyzeAsync, which runs Analyze on a worker thread. Analyze
 * totals the sizes, counts already-compressed files and averages prefix entropy. It then lets
 * CompressionProfileAnalyzer.ApplyStrategy fill a fresh TonCompressOptions and collect advice
 * lines, and prints both.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Ton.Core.Archive;
using Ton.Core.Preprocessing;

namespace WinTON;

/// <summary>Describes a set of files and shows what the Automatic strategy would choose for them.</summary>
public partial class PreArchiveAdvisorWindow : Window
{
    public PreArchiveAdvisorWindow()
    {
        InitializeComponent();
    }

    private void AnalyzeFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Multiselect = true };
        // The returned task is discarded; AnalyzeAsync catches its own exceptions and writes them
        // to the result box.
        if (dlg.ShowDialog(this) == true)
            _ = AnalyzeAsync(dlg.FileNames);
    }

    private void AnalyzeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog();
        // The enumeration is lazy. The folder is walked only when ToList runs inside the Task.Run
        // lambda, so the walk happens on the worker thread.
        if (dlg.ShowDialog(this) == true)
            _ = AnalyzeAsync(Directory.EnumerateFiles(dlg.FolderName, "*", SearchOption.AllDirectories));
    }

    private async Task AnalyzeAsync(IEnumerable<string> paths)
    {
        ResultBox.Text = "Analyzing…";
        try
        {
            ResultBox.Text = await Task.Run(() => Analyze(paths.ToList()));
        }
        catch (Exception ex)
        {
            ResultBox.Text = GuiFeedback.FormatException(ex);
        }
    }

    private static string Analyze(IReadOnlyList<string> files)
    {
        long total = files.Sum(f => new FileInfo(f).Length);
        int compressed = files.Count(FileTypeDetector.IsAlreadyCompressed);
        // Each file's entropy comes from its first 48 KB. An empty selection gives 0 rather than
        // letting Average throw.
        double entropy = files.Count == 0 ? 0 : files.Average(f => SimilarityFingerprint.PrefixEntropy(f, 48 * 1024));
        var options = new TonCompressOptions { StrategyProfile = ArchiveCompressionStrategyProfile.Automatic };
        var advice = new List<string>();
        // ApplyStrategy changes options in place and reports through advice.Add; the settings
        // printed below are read back from that same object.
        CompressionProfileAnalyzer.ApplyStrategy(options, files, total, advice.Add, CancellationToken.None);

        var sb = new StringBuilder();
        sb.AppendLine($"Files:               {files.Count:N0}");
        sb.AppendLine($"Total size:          {TonArchiveWriter.FormatSize(total)}");
        sb.AppendLine($"Already compressed:  {compressed:N0}");
        sb.AppendLine($"Average entropy:     {entropy:F2} bits/byte (first 48 KB of each file)");
        sb.AppendLine();
        sb.AppendLine("Advice (Automatic strategy):");
        // When the analyzer produces no advice lines, this fixed line is shown instead.
        if (advice.Count == 0)
            advice.Add("The defaults stay: too few files to sample.");
        foreach (var line in advice)
            sb.AppendLine("  " + line);
        sb.AppendLine();
        sb.AppendLine("Settings it chooses:");
        sb.AppendLine($"  Level {options.Level}, Brotli window {options.BrotliWindowBits}, LZMA dictionary {TonArchiveWriter.FormatSize(options.LzmaDictionarySize)}");
        sb.AppendLine($"  Zstd window log {options.ZstdWindowLog?.ToString() ?? "default"}, chain log {options.ZstdChainLog?.ToString() ?? "default"}, target length {options.ZstdTargetLength?.ToString() ?? "default"}");
        sb.AppendLine($"  Entropy prescreen {(options.FastEntropyPrescreen ? "on" : "off")}, solid blocks {(options.SolidUseAdaptiveAlgorithms ? "adaptive" : "one codec")}");
        return sb.ToString();
    }
}
