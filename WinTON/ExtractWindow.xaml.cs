/*
 * Collects extraction settings in a modal dialog. The constructor seeds the destination and
 * checkboxes from the archive location and saved app settings. Extract_Click validates the
 * destination and runs the Optimum RAM precheck when requested; only then does it copy the control
 * values into the public properties and close with DialogResult true. Callers should read the
 * properties only after a true result, because Cancel_Click closes with false and leaves them at
 * their initial values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Ton.Core.Archive;

namespace WinTON;

public partial class ExtractWindow : Window
{
    /// <summary>
    /// Preset include list, kept so Extract_Click can tell whether the user edited the filter box.
    /// </summary>
    private readonly IReadOnlyList<string>? _presetInclude;
    public string ArchiveFile { get; private set; }
    public string DestinationFolder { get; private set; }
    public string? Password { get; private set; }
    public bool Overwrite { get; private set; } = false;
    public bool Flat { get; private set; }
    public bool Verbose { get; private set; }
    public IReadOnlyList<string> IncludePatterns { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> ExcludePatterns { get; private set; } = Array.Empty<string>();
    /// <summary>When true, extraction should use Optimum RAM mode (its precheck passed).</summary>
    public bool UseOptimumRamExtraction { get; private set; }

    public ExtractWindow(string archivePath, string? suggestedDest = null, IReadOnlyList<string>? presetInclude = null)
    {
        InitializeComponent();
        _presetInclude = presetInclude;
        ArchivePath.Text = archivePath;
        // Without a suggested destination, the archive's own folder is used.
        DestPath.Text = suggestedDest ?? System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(archivePath)) ?? "";
        var settings = AppSettingsStore.Load();
        ChkOverwrite.IsChecked = ResolveDefaultOverwriteCheckbox(settings);
        ChkFlat.IsChecked = settings.DefaultFlatExtract;
        ChkOptimumRam.IsChecked = settings.DefaultUseOptimumRamForExtract;
        // Presets are shown one per line, the same text Extract_Click compares against to detect
        // edits.
        if (presetInclude is { Count: > 0 })
            IncludeFilterBox.Text = string.Join(Environment.NewLine, presetInclude);
    }

    private void BrowseDest_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Select extraction folder" };
        if (dlg.ShowDialog() == true)
            DestPath.Text = dlg.FolderName;
    }

    private void Extract_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(DestPath.Text))
        {
            ThemedMessage.Show(this, "Choose a destination folder.", "Extract", MessageSeverity.Warning);
            return;
        }

        bool wantRam = ChkOptimumRam.IsChecked == true;
        // The precheck runs before any property is assigned, so a failed check keeps the dialog
        // open with its results untouched.
        if (wantRam)
        {
            var precheck = OptimumRamMode.PrecheckForExtraction();
            if (!precheck.Success)
            {
                ThemedMessage.Show(this, precheck.Message, "Optimum RAM", MessageSeverity.Warning);
                return;
            }
        }

        ArchiveFile = ArchivePath.Text;
        DestinationFolder = DestPath.Text.Trim();
        Password = string.IsNullOrEmpty(PwdBox.Password) ? null : PwdBox.Password;
        Overwrite = ChkOverwrite.IsChecked == true;
        Flat = ChkFlat.IsChecked == true;
        Verbose = ChkVerbose.IsChecked == true;
        // The box still showing the preset unedited counts as empty, so preset paths with spaces
        // are not split.
        var userIncludes = _presetInclude != null && IncludeFilterBox.Text == string.Join(Environment.NewLine, _presetInclude)
            ? []
            : SplitPatterns(IncludeFilterBox.Text);
        // Typed patterns win; otherwise the preset list is used, or an empty list when there is
        // none.
        IncludePatterns = userIncludes.Count > 0 ? userIncludes : _presetInclude?.ToList() ?? [];
        ExcludePatterns = SplitPatterns(ExcludeFilterBox.Text);
        UseOptimumRamExtraction = wantRam;
        DialogResult = true;
        Close();
    }

    private static List<string> SplitPatterns(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [];
        return text
            .Split(new[] { ' ', '\t', ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Maps <see cref="AppSettings.DefaultExtractOverwriteBehavior"/> to the overwrite checkbox state for new extract dialogs.</summary>
    private static bool ResolveDefaultOverwriteCheckbox(AppSettings settings)
    {
        // The setting is trimmed and compared case-insensitively; a null setting counts as "ask",
        // and any value other than overwrite or skip falls back to DefaultOverwriteOnExtract.
        return (settings.DefaultExtractOverwriteBehavior ?? "ask").Trim().ToLowerInvariant() switch
        {
            "overwrite" => true,
            "skip" => false,
            _ => settings.DefaultOverwriteOnExtract
        };
    }
}
