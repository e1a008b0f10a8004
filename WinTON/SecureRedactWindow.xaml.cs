/*
 * A window that finds JPEG and PNG files whose metadata MetadataStripper would remove, then
 * rewrites them. ScanAsync filters by extension, strips each file in memory on a worker thread,
 * and keeps those that shrink. It stores them in _found for the grid. Redact_Click asks for
 * confirmation and writes the stripped bytes back over each file in _found.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Ton.Core.Archive;
using Ton.Core.Metadata;

namespace WinTON;

/// <summary>Finds JPEG and PNG files that carry metadata and rewrites them without it.</summary>
public partial class SecureRedactWindow : Window
{
    private sealed record Row(string Path, string Removes);

    /// <summary>
    /// Holds the scan results shared by the scan and Redact. Each scan replaces it, and a
    /// successful redact clears it.
    /// </summary>
    private List<Row> _found = [];

    public SecureRedactWindow()
    {
        InitializeComponent();
    }

    private void ScanFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png|All files|*.*", Multiselect = true };
        if (dlg.ShowDialog(this) == true)
            _ = ScanAsync(dlg.FileNames);
    }

    private void ScanFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog();
        if (dlg.ShowDialog(this) == true)
            _ = ScanAsync(Directory.EnumerateFiles(dlg.FolderName, "*", SearchOption.AllDirectories));
    }

    private static bool IsImage(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png";

    private async Task ScanAsync(IEnumerable<string> files)
    {
        StatusText.Text = "Scanning…";
        RedactButton.IsEnabled = false;
        try
        {
            _found = await Task.Run(() => files.Where(IsImage).Select(f =>
            {
                var data = File.ReadAllBytes(f);
                // Scanning writes nothing; the bytes saved by stripping are the only measure. For
                // example, a 120,000-byte file stripped to 118,000 bytes gives 2,000 and is
                // listed.
                long removed = data.Length - MetadataStripper.StripMetadata(data, f).Length;
                return (f, removed);
            }).Where(x => x.removed > 0).Select(x => new Row(x.f, TonArchiveWriter.FormatSize(x.removed))).ToList());
            Grid.ItemsSource = _found;
            StatusText.Text = _found.Count == 0
                ? "No JPEG or PNG file with metadata was found."
                : $"{_found.Count} file(s) carry metadata that Redact removes.";
            RedactButton.IsEnabled = _found.Count > 0;
        }
        catch (Exception ex)
        {
            StatusText.Text = GuiFeedback.FormatException(ex);
        }
    }

    private async void Redact_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation names the count; cancelling leaves the files and the button state
        // unchanged.
        if (!ThemedMessage.Confirm(this, $"Rewrite {_found.Count} file(s) without their metadata? This cannot be undone.", "Privacy scan"))
            return;
        RedactButton.IsEnabled = false;
        try
        {
            var paths = _found.Select(r => r.Path).ToList();
            await Task.Run(() =>
            {
                // Each file is read and stripped again at redact time rather than reusing scan
                // data. An exception stops the loop, and files handled before it stay rewritten.
                foreach (var p in paths)
                    File.WriteAllBytes(p, MetadataStripper.StripMetadata(File.ReadAllBytes(p), p));
            });
            StatusText.Text = $"Redacted {paths.Count} file(s).";
            _found = [];
            Grid.ItemsSource = _found;
        }
        catch (Exception ex)
        {
            StatusText.Text = GuiFeedback.FormatException(ex);
        }
    }
}
