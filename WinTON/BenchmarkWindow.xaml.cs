/*
 * A window that benchmarks four codecs on one file. Run_Click checks the file and the level and
 * reads the whole file into memory once. It then runs Measure on a worker thread for Zstd, Brotli,
 * LZMA and PPMd in turn, refreshing the grid after each so rows appear as they finish. Measure
 * times compression and decompression with a Stopwatch and compares the restored bytes with the
 * input.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Ton.Core.Archive;
using Ton.Core.Compression;
using Ton.Core.Format;

namespace WinTON;

/// <summary>Runs each codec on one file and compares size, speed and round trip.</summary>
public partial class BenchmarkWindow : Window
{
    private sealed record Row(string Method, string Compressed, string Ratio, long CompressMs, long DecompressMs, bool RoundTripOk);

    public BenchmarkWindow()
    {
        InitializeComponent();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog();
        if (dlg.ShowDialog(this) == true)
            FilePath.Text = dlg.FileName;
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        var path = FilePath.Text.Trim();
        if (!File.Exists(path))
        {
            ThemedMessage.Show(this, "Choose a file.", "Benchmark", MessageSeverity.Warning);
            return;
        }
        if (!int.TryParse(LevelText.Text, out var level) || level < 1 || level > 22)
        {
            ThemedMessage.Show(this, "The level must be a number from 1 to 22.", "Benchmark", MessageSeverity.Warning);
            return;
        }

        RunButton.IsEnabled = false;
        var rows = new List<Row>();
        Grid.ItemsSource = null;
        try
        {
            var data = await Task.Run(() => File.ReadAllBytes(path));
            foreach (var method in new[] { CompressionMethod.Zstd, CompressionMethod.Brotli, CompressionMethod.Lzma, CompressionMethod.Ppmd })
            {
                StatusText.Text = $"Running {method} on {TonArchiveWriter.FormatSize(data.Length)}…";
                rows.Add(await Task.Run(() => Measure(method, data, level)));
                // Assigns a new copy of the list each time so the grid rebinds and shows the added
                // row. Assigning the same instance again would not change the property.
                Grid.ItemsSource = rows.ToList();
            }
            StatusText.Text = "Finished.";
        }
        catch (Exception ex)
        {
            StatusText.Text = GuiFeedback.FormatException(ex);
        }
        finally
        {
            RunButton.IsEnabled = true;
        }
    }

    private static Row Measure(CompressionMethod method, byte[] data, int level)
    {
        var algorithm = AdaptiveCompressor.CreateAlgorithm(method);
        var sw = Stopwatch.StartNew();
        var compressed = algorithm.Compress(data, level);
        var compressMs = sw.ElapsedMilliseconds;
        sw.Restart();
        // The original length is passed as the expected output size.
        var restored = algorithm.Decompress(compressed, data.Length);
        var decompressMs = sw.ElapsedMilliseconds;
        // The ratio is the compressed size as a percentage of the original; for example, 250 bytes
        // from 1000 gives "25.0%". An empty file gives "-" instead of dividing by zero.
        var ratio = data.Length == 0 ? "-" : $"{compressed.Length * 100.0 / data.Length:F1}%";
        return new Row(method.ToString(), TonArchiveWriter.FormatSize(compressed.Length), ratio,
            compressMs, decompressMs, restored.AsSpan().SequenceEqual(data));
    }
}
