/*
 * Collects the files and folders to archive and the compression settings in a dialog, then packs
 * them into a CompressResult when the user confirms. The constructor cleans and filters the
 * initial paths and fills the method and strategy lists. It then applies the saved app defaults
 * and, when asked, a shell profile over them, so the later source wins. Ok_Click checks the
 * inputs, resolves the archive password from the configured policy and builds TonCompressOptions
 * from the controls. Callers read Result only after the dialog returns true; the Optimum RAM
 * checkbox raises the thread and block-size fields while it is checked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Ton.Core.Archive;
using Ton.Core.Format;

namespace WinTON;

public partial class CompressWindow : Window
{
    /// <summary>
    /// Bound to PathsList as its item source. The add-button handlers skip a path whose exact
    /// string is already present; the constructor adds without that check.
    /// </summary>
    private readonly ObservableCollection<string> _paths = new();
    /// <summary>
    /// Static, so it lasts beyond one window and every CompressWindow in the process shares it.
    /// Ok_Click writes it only under the remember_session policy, and ApplyAppDefaults reads it to
    /// prefill PwdBox.
    /// </summary>
    private static string? _sessionArchivePassword;
    /// <summary>
    /// Loaded once in the constructor; Ok_Click reads its password policy again when the user
    /// confirms.
    /// </summary>
    private readonly AppSettings _appSettings;

    /// <summary>
    /// Stays null unless Ok_Click gets through every check; Cancel leaves it null.
    /// </summary>
    public CompressResult? Result { get; private set; }

    public CompressWindow(IEnumerable<string>? initialPaths = null, bool loadShellProfile = false)
    {
        InitializeComponent();
        // Both Checked and Unchecked go to the same handler, but ApplyOptimumRamRealtimeHints
        // returns early when the box is unchecked, so unchecking keeps any raised values.
        LevelSlider.ValueChanged += LevelSlider_ValueChanged;
        ChkOptimumRam.Checked += OptimumRamToggle_Changed;
        ChkOptimumRam.Unchecked += OptimumRamToggle_Changed;
        // Seeds the label with the starting value; later changes, including the ones from
        // ApplyAppDefaults, reach it through LevelSlider_ValueChanged.
        LevelLabel.Text = ((int)LevelSlider.Value).ToString();
        PathsList.ItemsSource = _paths;
        foreach (var p in initialPaths ?? Enumerable.Empty<string>())
        {
            // Strips whitespace and then surrounding quotes, so a shell argument such as "C:\Docs"
            // arrives without its quotes.
            var trimmed = p.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }

            string full;
            try
            {
                // GetFullPath can throw on malformed text; the fallback keeps the trimmed string,
                // which must still pass the existence check below.
                full = Path.GetFullPath(trimmed);
            }
            catch
            {
                full = trimmed;
            }

            full = ShellPathValidation.TrimTrailingSeparatorsSafely(full);
            // Paths that do not exist are dropped without any message.
            if (!ShellPathValidation.ExistsForShellSelection(full))
            {
                continue;
            }

            _paths.Add(full);
        }

        // These strings must match what NormalizeMethodValue, NormalizeStrategyValue and
        // ApplyShellProfile select and what ParseMethod and ParseStrategy accept.
        MethodCombo.ItemsSource = new[] { "auto", "zstd", "brotli", "lzma", "ppmd", "store" };
        MethodCombo.SelectedIndex = 0;
        StrategyCombo.ItemsSource = new[] { "automatic", "fast", "balanced", "maximum ratio" };
        StrategyCombo.SelectedIndex = 0;
        // Starting thread count; app defaults or a shell profile may replace it below.
        ThreadsText.Text = Environment.ProcessorCount.ToString();
        // Settings are applied only after the combos are filled, because ApplyAppDefaults selects
        // items in them.
        _appSettings = AppSettingsStore.Load();
        ApplyAppDefaults(_appSettings);
        if (loadShellProfile)
        {
            // Runs after the app defaults, so every field the profile sets overrides them; a
            // default profile stands in when none is stored.
            ApplyShellProfile(ShellProfileStore.TryLoad() ?? ShellCompressProfile.CreateDefault());
        }

        if (_paths.Count > 0)
        {
            // The output path is guessed only when at least one path survived the filtering.
            GuessOutputPath();
            PathsList.SelectedIndex = 0;
        }

        // Runs last so the Optimum RAM minimums win over values from the defaults and the profile.
        ApplyOptimumRamRealtimeHints();
    }

    private void ApplyShellProfile(ShellCompressProfile prof)
    {
        // A null method counts as auto, and the two aliases become the names shown in the combo.
        var m = (prof.Method ?? "auto").Trim().ToLowerInvariant();
        m = m switch
        {
            "zstandard" => "zstd",
            "none" => "store",
            _ => m,
        };
        // Any name outside the combo's list becomes auto.
        MethodCombo.SelectedItem = MethodCombo.Items.Contains(m) ? m : "auto";
        // Keeps the level within 1–22; for example, 30 becomes 22 and 0 becomes 1.
        LevelSlider.Value = Math.Clamp(prof.Level, 1, 22);
        // Zero or a negative number means use every logical processor.
        var threads = prof.Threads > 0 ? prof.Threads : Environment.ProcessorCount;
        ThreadsText.Text = threads.ToString();
        ChkRecurse.IsChecked = prof.Recursive;
        ChkSolid.IsChecked = prof.Solid;
        ChkStripMeta.IsChecked = prof.StripMetadata;
        ChkStripTime.IsChecked = prof.StripTimestamps;
        ChkDedup.IsChecked = prof.EnableDedup;
        ChkDict.IsChecked = prof.TrainDictionary;
        ChkNestedDeflate.IsChecked = prof.EnableNestedDeflateRecompress;
        // These five options are switched on whatever the profile holds.
        ChkSolidContinuous.IsChecked = true;
        ChkSolidAdaptive.IsChecked = true;
        ChkTonMerge.IsChecked = true;
        ChkTonSkim.IsChecked = true;
        ChkTonPlanner.IsChecked = true;
        // Automatic and any other enum value both show as automatic.
        StrategyCombo.SelectedItem = prof.StrategyProfileEnum switch
        {
            ArchiveCompressionStrategyProfile.Fast => "fast",
            ArchiveCompressionStrategyProfile.Balanced => "balanced",
            ArchiveCompressionStrategyProfile.MaximumRatio => "maximum ratio",
            _ => "automatic",
        };
    }

    private void ApplyAppDefaults(AppSettings s)
    {
        // Both calls return names that appear in the combo lists, so the selection always finds an
        // item.
        MethodCombo.SelectedItem = NormalizeMethodValue(s.DefaultCompressionMethod);
        StrategyCombo.SelectedItem = NormalizeStrategyValue(s.DefaultCompressionStrategy);
        LevelSlider.Value = Math.Clamp(s.DefaultCompressionLevel, 1, 22);
        // A zero or negative setting keeps the processor count set by the constructor.
        if (s.DefaultThreads > 0)
        {
            ThreadsText.Text = s.DefaultThreads.ToString(CultureInfo.InvariantCulture);
        }

        // A zero or negative setting leaves the block-size field as it already was.
        if (s.DefaultBlockSizeMb > 0)
        {
            BlockSizeMbText.Text = s.DefaultBlockSizeMb.ToString(CultureInfo.InvariantCulture);
        }

        ChkRecurse.IsChecked = s.DefaultRecurseFolders;
        ChkSolid.IsChecked = s.DefaultSolidArchive;
        ChkDedup.IsChecked = s.DefaultEnableDedup;
        ChkDict.IsChecked = s.DefaultTrainDictionary;
        ChkNestedDeflate.IsChecked = s.DefaultEnableNestedDeflateRecompress;
        ExcludeText.Text = s.DefaultExcludePatterns ?? "";
        SplitText.Text = s.DefaultSplitSizeText ?? "";

        var pwPol = NormalizePasswordPolicy(s.DefaultArchivePasswordPolicy);
        // The password is prefilled only under remember_session and only after an earlier confirm
        // in this process stored one.
        if (pwPol == "remember_session" && !string.IsNullOrEmpty(_sessionArchivePassword))
        {
            PwdBox.Password = _sessionArchivePassword;
        }

        ChkOpenTon.IsChecked = s.DefaultOpenArchiveWhenDone;
        ChkOpenExplorer.IsChecked = s.DefaultOpenExplorerWhenDone;
        ChkTestAfter.IsChecked = s.DefaultTestAfterCreate;
        ChkDeleteAfter.IsChecked = s.DefaultDeleteAfterCreate;
        // Checking the box here fires the Checked handler; the constructor also applies the hints
        // again at its end.
        ChkOptimumRam.IsChecked = s.DefaultUseOptimumRamForCompress;
    }

    private void GuessOutputPath()
    {
        OutputPath.Text = CompressResult.GuessOutputPathForPaths(_paths);
    }

    private void LevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        LevelLabel.Text = ((int)e.NewValue).ToString();
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = "Add files" };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        foreach (var f in dlg.FileNames)
        {
            // Comparison is exact string equality, so the same path typed in a different case
            // counts as new.
            if (!_paths.Contains(f))
            {
                _paths.Add(f);
            }
        }

        // The output path is guessed only while the field is empty, so a path the user chose is
        // never overwritten.
        if (string.IsNullOrWhiteSpace(OutputPath.Text))
        {
            GuessOutputPath();
        }
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Add folder" };

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var folder = dlg.FolderName;
        if (!_paths.Contains(folder))
        {
            _paths.Add(folder);
        }

        if (string.IsNullOrWhiteSpace(OutputPath.Text))
        {
            GuessOutputPath();
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (PathsList.SelectedItems.Count == 0)
        {
            return;
        }

        // Copies the selection first, because removing items from _paths changes SelectedItems
        // during the loop.
        foreach (var o in PathsList.SelectedItems.Cast<string>().ToList())
        {
            _paths.Remove(o);
        }
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the file name in the current output path, or archive.ton when
        // there is none.
        var dlg = new SaveFileDialog
        {
            Filter = "TON archives (*.ton)|*.ton|All files|*.*",
            DefaultExt = "ton",
            FileName = Path.GetFileName(OutputPath.Text) is { Length: > 0 } fn ? fn : "archive.ton",
        };

        if (dlg.ShowDialog() == true)
        {
            OutputPath.Text = dlg.FileName;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_paths.Count == 0)
        {
            ThemedMessage.Show(this, "Add at least one file or folder.", "Compress", MessageSeverity.Warning);
            return;
        }

        var outPath = OutputPath.Text.Trim();
        if (string.IsNullOrWhiteSpace(outPath))
        {
            ThemedMessage.Show(this, "Choose an output path.", "Compress", MessageSeverity.Warning);
            return;
        }

        // Adds the extension when it is missing, for example "backup" becomes "backup.ton";
        // "a.TON" is left as it is.
        if (!outPath.EndsWith(".ton", StringComparison.OrdinalIgnoreCase))
        {
            outPath += ".ton";
        }

        // Text that is not a number, or is zero or below, falls back to the processor count.
        int threads = int.TryParse(ThreadsText.Text, out var t) && t > 0 ? t : Environment.ProcessorCount;

        if (!TryParseBlockSizeMb(BlockSizeMbText.Text, out var blockSize, out var blockErr))
        {
            ThemedMessage.Show(this, blockErr, "Compress", MessageSeverity.Warning);
            return;
        }

        var optimumRam = ChkOptimumRam.IsChecked == true;
        if (optimumRam)
        {
            // A failed precheck stops the confirm and leaves the dialog open with its message.
            var pre = OptimumRamMode.PrecheckForCompression();
            if (!pre.Success)
            {
                ThemedMessage.Show(this, pre.Message, "Optimum RAM", MessageSeverity.Warning);
                return;
            }
        }

        // An empty box means no encryption unless the policy below supplies a password.
        var pwd = string.IsNullOrEmpty(PwdBox.Password) ? null : PwdBox.Password;
        var pwPol = NormalizePasswordPolicy(_appSettings.DefaultArchivePasswordPolicy);
        if (string.IsNullOrEmpty(pwd))
        {
            // Under prompt the user may leave the field blank to skip encryption; cancelling the
            // prompt cancels the whole confirm.
            if (pwPol == "prompt")
            {
                var pdlg = new PasswordDialog("Enter archive password (or leave blank for no encryption).") { Owner = this };
                if (pdlg.ShowDialog() != true)
                {
                    return;
                }

                pwd = string.IsNullOrEmpty(pdlg.Password) ? null : pdlg.Password;
            }
            else if (pwPol == "remember_session" && !string.IsNullOrEmpty(_sessionArchivePassword))
            {
                pwd = _sessionArchivePassword;
            }
        }

        // Stores whatever was resolved; a typed password replaces the earlier one, and the value
        // is null only when both the box and the session value were empty.
        if (pwPol == "remember_session")
        {
            _sessionArchivePassword = pwd;
        }

        // Exclude text is split on spaces, tabs, commas and semicolons, so "*.tmp; *.log" becomes
        // two patterns and a pattern cannot contain a space. The level is clamped again, the
        // lexicon pipeline is always on, and the split size is passed on as trimmed text for later
        // parsing.
        Result = new CompressResult
        {
            OutputPath = outPath,
            InputPaths = _paths.ToList(),
            Options = new TonCompressOptions
            {
                Method = ParseMethod((MethodCombo.SelectedItem as string) ?? "auto"),
                Level = Math.Clamp((int)LevelSlider.Value, 1, 22),
                Password = pwd,
                Solid = ChkSolid.IsChecked == true,
                StripMetadata = ChkStripMeta.IsChecked == true,
                StripTimestamps = ChkStripTime.IsChecked == true,
                EnableDedup = ChkDedup.IsChecked == true,
                TrainDictionary = ChkDict.IsChecked == true,
                EnableNestedDeflateRecompress = ChkNestedDeflate.IsChecked == true,
                EnableLexiconPipeline = true,
                StrategyProfile = ParseStrategy((StrategyCombo.SelectedItem as string) ?? "automatic"),
                Threads = threads,
                Recursive = ChkRecurse.IsChecked == true,
                Verbose = ChkVerbose.IsChecked == true,
                BlockSize = blockSize,
                SolidContinuousStream = ChkSolidContinuous.IsChecked == true,
                SolidUseAdaptiveAlgorithms = ChkSolidAdaptive.IsChecked == true,
                EnableWholeFileDedup = ChkTonMerge.IsChecked == true,
                FastEntropyPrescreen = ChkTonSkim.IsChecked == true,
                AutoMassArchiveHeuristics = ChkTonPlanner.IsChecked == true,
                OptimumRamMode = optimumRam,
                ExcludePatterns = string.IsNullOrWhiteSpace(ExcludeText.Text)
                    ? []
                    : ExcludeText.Text.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            },
            SplitSizeText = string.IsNullOrWhiteSpace(SplitText.Text) ? null : SplitText.Text.Trim(),
            DeleteSourceAfterSuccess = ChkDeleteAfter.IsChecked == true,
            TestArchiveWhenDone = ChkTestAfter.IsChecked == true,
            OpenArchiveWhenDone = ChkOpenTon.IsChecked == true,
            OpenExplorerWhenDone = ChkOpenExplorer.IsChecked == true,
            SetArchiveReadOnlyWhenDone = ChkLockReadOnly.IsChecked == true,
        };

        // Setting DialogResult ends ShowDialog with true, and the caller then reads Result.
        DialogResult = true;
        Close();
    }

    private static ArchiveCompressionStrategyProfile ParseStrategy(string s)
    {
        // Accepts the short forms "auto", "max" and "maximum"; any unknown text becomes Automatic.
        return s.ToLowerInvariant() switch
        {
            "automatic" or "auto" => ArchiveCompressionStrategyProfile.Automatic,
            "fast" => ArchiveCompressionStrategyProfile.Fast,
            "balanced" => ArchiveCompressionStrategyProfile.Balanced,
            "maximum ratio" or "max" or "maximum" => ArchiveCompressionStrategyProfile.MaximumRatio,
            _ => ArchiveCompressionStrategyProfile.Automatic,
        };
    }

    private static CompressionMethod ParseMethod(string method)
    {
        // Unknown names become Auto, so a bad value cannot stop the compression.
        return method.ToLowerInvariant() switch
        {
            "auto" => CompressionMethod.Auto,
            "zstd" or "zstandard" => CompressionMethod.Zstd,
            "brotli" => CompressionMethod.Brotli,
            "lzma" => CompressionMethod.Lzma,
            "ppmd" => CompressionMethod.Ppmd,
            "none" or "store" => CompressionMethod.Store,
            _ => CompressionMethod.Auto,
        };
    }

    private static string NormalizePasswordPolicy(string? policy)
    {
        // Any value other than the two known policies, including null or an empty string, becomes
        // "none".
        return (policy ?? "none").Trim().ToLowerInvariant() switch
        {
            "prompt" => "prompt",
            "remember_session" => "remember_session",
            _ => "none",
        };
    }

    private static string NormalizeMethodValue(string? method)
    {
        // For a known name it returns the trimmed, lowercased form, so " ZSTD " gives "zstd";
        // unknown names give "auto".
        return (method ?? "auto").Trim().ToLowerInvariant() switch
        {
            "auto" or "zstd" or "lzma" or "ppmd" or "brotli" or "store" => (method ?? "auto").Trim().ToLowerInvariant(),
            "zstandard" => "zstd",
            "none" => "store",
            _ => "auto",
        };
    }

    private static string NormalizeStrategyValue(string? strategy)
    {
        // Unlike ParseStrategy, this does not accept "max" or "maximum"; they become "automatic".
        return (strategy ?? "automatic").Trim().ToLowerInvariant() switch
        {
            "automatic" or "auto" => "automatic",
            "fast" => "fast",
            "balanced" => "balanced",
            "maximum ratio" => "maximum ratio",
            _ => "automatic",
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static bool TryParseBlockSizeMb(string? text, out int blockSizeBytes, out string error)
    {
        const int defaultBytes = TonConstants.DefaultBlockSize;
        const int minBytes = TonConstants.MinBlockSize;
        const int maxBytes = TonConstants.MaxBlockSize;
        error = "";
        // The default is set before the checks, so blank input returns true with the default size.
        blockSizeBytes = defaultBytes;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Uses the invariant culture with a decimal point, so "1.5" parses but "1,5" fails and
        // shows the error.
        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mb) || mb <= 0)
        {
            error = "Block size must be a positive number (megabytes), or leave blank for default.";
            return false;
        }

        // Megabytes become bytes, for example 1.5 becomes 1,572,864; the long keeps large inputs
        // from overflowing before the range check.
        var bytes = (long)Math.Round(mb * 1024 * 1024);
        if (bytes < minBytes || bytes > maxBytes)
        {
            // The shifts show the minimum in KB and the maximum in MB.
            error = $"Block size must correspond to {minBytes >> 10} KB – {maxBytes >> 20} MB.";
            return false;
        }

        // The range check above keeps this cast within int.
        blockSizeBytes = (int)bytes;
        return true;
    }

    private void OptimumRamToggle_Changed(object sender, RoutedEventArgs e)
    {
        ApplyOptimumRamRealtimeHints();
    }

    private void ApplyOptimumRamRealtimeHints()
    {
        if (ChkOptimumRam.IsChecked != true)
        {
            return;
        }

        // At least two workers even on a single-core machine; on an 8-core machine the field is
        // raised to 8 if it is lower or not a number.
        var minWorkers = Math.Max(2, Environment.ProcessorCount);
        if (!int.TryParse(ThreadsText.Text, out var t) || t < minWorkers)
        {
            ThreadsText.Text = minWorkers.ToString(CultureInfo.InvariantCulture);
        }

        // Blank, unreadable or under-32 values become 32 MB, so checking the box fills an empty
        // block-size field.
        if (!double.TryParse(BlockSizeMbText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mb) || mb < 32)
        {
            BlockSizeMbText.Text = "32";
        }
    }
}
