/*
 * A window that recompresses a list of archives one after another. Recompress_Click checks the
 * level and the list, then runs Recompress for each archive on a worker thread and appends one
 * result line. An exception becomes a FAILED line, and the loop goes on to the next archive.
 * Recompress works in a fresh temporary folder: it extracts, builds new.ton from the extracted
 * top-level entries, and tests it. It copies the new archive over the original only after the test
 * passes, and it tries to delete the folder in finally.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Ton.Core.Archive;

namespace WinTON;

/// <summary>
/// Re-creates archives with other settings: extract to a temporary folder, write a new archive,
/// test it, and only then replace the original.
/// </summary>
public partial class BatchRecompressWindow : Window
{
    public BatchRecompressWindow()
    {
        InitializeComponent();
        MethodCombo.ItemsSource = new[] { "auto", "zstd", "brotli", "lzma", "ppmd", "store" };
        MethodCombo.SelectedIndex = 0;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "TON archives|*.ton|All files|*.*", Multiselect = true };
        if (dlg.ShowDialog(this) != true)
            return;
        foreach (var f in dlg.FileNames)
        {
            // Skips paths already listed, compared as case-sensitive strings, so the same file
            // spelled in another case can appear twice.
            if (!ArchiveList.Items.Contains(f))
                ArchiveList.Items.Add(f);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in ArchiveList.SelectedItems.Cast<object>().ToList())
            ArchiveList.Items.Remove(item);
    }

    private async void Recompress_Click(object sender, RoutedEventArgs e)
    {
        // The range 1 to 22 applies to every method; for example, "0" or "23" stops before any
        // work starts.
        if (!int.TryParse(LevelText.Text, out var level) || level < 1 || level > 22)
        {
            ThemedMessage.Show(this, "The level must be a number from 1 to 22.", "Batch recompress", MessageSeverity.Warning);
            return;
        }

        var archives = ArchiveList.Items.Cast<string>().ToList();
        if (archives.Count == 0)
        {
            ThemedMessage.Show(this, "Add the archives to recompress.", "Batch recompress", MessageSeverity.Warning);
            return;
        }

        var method = ShellCompressProfile.ParseMethod(MethodCombo.SelectedItem as string);
        var password = string.IsNullOrEmpty(PwdBox.Password) ? null : PwdBox.Password;
        RunButton.IsEnabled = false;
        ResultBox.Text = "";
        foreach (var archive in archives)
        {
            StatusText.Text = "Recompressing " + Path.GetFileName(archive) + "…";
            string line;
            try
            {
                // Archives run in sequence. Awaiting each one keeps the UI responsive and lets the
                // status line name the current archive.
                line = await Task.Run(() => Recompress(archive, method, level, password));
            }
            catch (Exception ex)
            {
                line = $"{archive}: FAILED: {GuiFeedback.FormatException(ex)}";
            }
            ResultBox.AppendText(line + Environment.NewLine);
        }
        StatusText.Text = "Finished.";
        RunButton.IsEnabled = true;
    }

    private static string Recompress(string archive, Ton.Core.Format.CompressionMethod method, int level, string? password)
    {
        var temp = Path.Combine(Path.GetTempPath(), "winton-recompress-" + Guid.NewGuid().ToString("N"));
        var content = Path.Combine(temp, "content");
        var newArchive = Path.Combine(temp, "new.ton");
        try
        {
            long oldSize = new FileInfo(archive).Length;
            new TonArchiveReader(new TonExtractOptions { Password = password, Overwrite = true }).Extract(archive, content);
            // Makes sure the content folder exists, so an archive that extracted nothing gives an
            // empty entry list. Without this, GetFileSystemEntries would throw for a missing
            // folder.
            Directory.CreateDirectory(content);
            new TonArchiveWriter(new TonCompressOptions
            {
                Method = method,
                Level = level,
                Password = password,
                EnableLexiconPipeline = true
            }).CreateArchive(newArchive, Directory.GetFileSystemEntries(content));
            // The original is overwritten only after the new archive passes TestArchive with the
            // same password.
            if (!new TonArchiveReader(new TonExtractOptions { Password = password }).TestArchive(newArchive))
                return $"{archive}: FAILED: the new archive did not pass the test; the original is kept.";
            long newSize = new FileInfo(newArchive).Length;
            // Overwrites the original in place; the result line then reports the old and new
            // sizes.
            File.Copy(newArchive, archive, overwrite: true);
            return $"{archive}: {TonArchiveWriter.FormatSize(oldSize)} -> {TonArchiveWriter.FormatSize(newSize)}";
        }
        finally
        {
            // Cleanup errors are swallowed so they don't replace the result line or an exception
            // from extraction.
            try { Directory.Delete(temp, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
