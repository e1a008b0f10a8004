/*
 * A window that runs a deep verification of one TON archive and prints a text report. The path
 * comes from the constructor or from Browse. Verify_Click reads the path and the optional
 * password, then runs TonArchiveReader.DeepVerifyArchive on a worker thread with a progress
 * callback that drives the status text and the bar. When it finishes, it lists the structure
 * state, the count of files checked and each issue.
 */
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Ton.Core.Archive;

namespace WinTON;

/// <summary>Deep verification: decompresses every payload and checks it against its SHA-256.</summary>
public partial class ArchiveHealthWindow : Window
{
    public ArchiveHealthWindow(string? archivePath)
    {
        InitializeComponent();
        ArchivePath.Text = archivePath ?? "";
        // A path given by the caller hides Browse; with null or an empty path the user picks the
        // archive.
        if (!string.IsNullOrEmpty(archivePath))
            BrowseButton.Visibility = Visibility.Collapsed;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "TON archives|*.ton;*.ton.001|All files|*.*" };
        if (dlg.ShowDialog(this) == true)
            ArchivePath.Text = dlg.FileName;
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        var path = ArchivePath.Text.Trim();
        if (path.Length == 0)
        {
            ThemedMessage.Show(this, "Choose an archive.", "Archive health", MessageSeverity.Warning);
            return;
        }

        // An empty password box is passed as null rather than as an empty string.
        var password = string.IsNullOrEmpty(PwdBox.Password) ? null : PwdBox.Password;
        // Progress<T> captures the UI context it is created on, so this callback runs on the UI
        // thread even though reports come from Task.Run. A null FractionComplete leaves the bar
        // where it was.
        var progress = new Progress<ArchiveProgress>(p =>
        {
            StatusText.Text = p.Status;
            if (p.FractionComplete is { } f)
                Bar.Value = f;
        });
        VerifyButton.IsEnabled = false;
        ResultBox.Text = "";
        try
        {
            var report = await Task.Run(() => new TonArchiveReader(new TonExtractOptions
            {
                Password = password,
                Progress = progress
            }).DeepVerifyArchive(path));
            var sb = new StringBuilder();
            sb.AppendLine("Structure:     " + (report.StructureOk ? "OK" : "FAILED"));
            sb.AppendLine("Files checked: " + report.FilesChecked);
            sb.AppendLine();
            if (report.AllPayloadsOk)
                sb.AppendLine("All payloads OK.");
            foreach (var issue in report.Issues)
                sb.AppendLine($"{issue.RelativePath}: {issue.Message}");
            ResultBox.Text = sb.ToString();
        }
        catch (Exception ex)
        {
            ResultBox.Text = GuiFeedback.FormatException(ex);
        }
        finally
        {
            VerifyButton.IsEnabled = true;
        }
    }
}
