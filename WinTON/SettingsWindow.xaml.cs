/*
 * Edits the stored application settings in a dialog. The constructor loads an AppSettings
 * instance, fills the combo boxes with their fixed choices, then copies each setting into a
 * control. Save_Click reads the controls back and replaces any number that fails to parse or is
 * out of range with a fixed fallback. It then writes the same instance through AppSettingsStore
 * and applies the chosen theme. The window also shows a preview-size suggestion computed from the
 * memory the runtime reports.
 */
using System.Globalization;
using System.Windows;

namespace WinTON;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Save_Click changes this loaded instance in place rather than building a new one, so
    /// properties the window never touches keep their loaded values.
    /// </summary>
    private readonly AppSettings _settings;

    public SettingsWindow()
    {
        InitializeComponent();
        _settings = AppSettingsStore.Load();
        // The items sources must be set before LoadFromSettings, because SelectedItem can only
        // pick an entry already in the list. A stored value that isn't among these options leaves
        // the combo with no selection, and Save_Click then substitutes that combo's default.
        ThemeCombo.ItemsSource = ThemeManager.ThemeNames;
        DefaultCompressionMethodCombo.ItemsSource = new[] { "auto", "zstd", "brotli", "lzma", "ppmd", "store" };
        DefaultCompressionStrategyCombo.ItemsSource = new[] { "automatic", "fast", "balanced", "maximum ratio" };
        DefaultArchivePasswordPolicyCombo.ItemsSource = new[] { "none", "prompt", "remember_session" };
        DefaultExtractOverwriteBehaviorCombo.ItemsSource = new[] { "ask", "overwrite", "skip" };
        LoadFromSettings();
    }

    private void LoadFromSettings()
    {
        ThemeCombo.SelectedItem = _settings.Theme;
        DefaultCompressionMethodCombo.SelectedItem = _settings.DefaultCompressionMethod;
        // Numeric settings are shown as invariant-culture text, and Save_Click parses each one
        // back and checks its range.
        DefaultCompressionLevelText.Text = _settings.DefaultCompressionLevel.ToString(CultureInfo.InvariantCulture);
        DefaultCompressionStrategyCombo.SelectedItem = _settings.DefaultCompressionStrategy;
        DefaultThreadsText.Text = _settings.DefaultThreads.ToString(CultureInfo.InvariantCulture);
        DefaultBlockMbText.Text = _settings.DefaultBlockSizeMb.ToString(CultureInfo.InvariantCulture);
        DefaultRecurseFoldersCheck.IsChecked = _settings.DefaultRecurseFolders;
        DefaultSolidArchiveCheck.IsChecked = _settings.DefaultSolidArchive;
        DefaultDedupCheck.IsChecked = _settings.DefaultEnableDedup;
        DefaultDictionaryCheck.IsChecked = _settings.DefaultTrainDictionary;
        DefaultNestedDeflateCheck.IsChecked = _settings.DefaultEnableNestedDeflateRecompress;
        // A null string setting is shown as an empty box, so saving stores it back as an empty
        // string rather than null.
        DefaultExcludePatternsText.Text = _settings.DefaultExcludePatterns ?? "";
        DefaultSplitSizeText.Text = _settings.DefaultSplitSizeText ?? "";
        DefaultArchivePasswordPolicyCombo.SelectedItem = _settings.DefaultArchivePasswordPolicy;
        DefaultOpenArchiveCheck.IsChecked = _settings.DefaultOpenArchiveWhenDone;
        DefaultOpenExplorerCheck.IsChecked = _settings.DefaultOpenExplorerWhenDone;
        DefaultTestAfterCheck.IsChecked = _settings.DefaultTestAfterCreate;
        DefaultDeleteAfterCheck.IsChecked = _settings.DefaultDeleteAfterCreate;
        DefaultOptimumRamCompressCheck.IsChecked = _settings.DefaultUseOptimumRamForCompress;
        DefaultExtractOverwriteBehaviorCombo.SelectedItem = _settings.DefaultExtractOverwriteBehavior;
        DefaultOverwriteCheck.IsChecked = _settings.DefaultOverwriteOnExtract;
        DefaultFlatCheck.IsChecked = _settings.DefaultFlatExtract;
        DefaultOptimumRamExtractCheck.IsChecked = _settings.DefaultUseOptimumRamForExtract;
        AutoTestArchiveOnExtractCheck.IsChecked = _settings.AutoTestArchiveOnExtract;
        AskBeforeReplaceCheck.IsChecked = _settings.AskBeforeReplaceArchive;
        StartWithLogVisibleCheck.IsChecked = _settings.StartWithLogVisible;
        OpenLastArchiveOnStartupCheck.IsChecked = _settings.OpenLastArchiveOnStartup;
        PreviewMaxEntrySizeMbText.Text = _settings.PreviewMaxEntrySizeMb.ToString(CultureInfo.InvariantCulture);
        AfterArchiveEmailText.Text = _settings.AfterArchiveEmailTo ?? "";
        AfterArchiveUploadText.Text = _settings.AfterArchiveUploadTarget ?? "";
        AfterArchiveUploadApiKeyText.Text = _settings.AfterArchiveUploadApiKey ?? "";
        AfterArchiveUploadTimeoutSecondsText.Text = _settings.AfterArchiveUploadTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        AfterArchiveUploadRetryCountText.Text = _settings.AfterArchiveUploadRetryCount.ToString(CultureInfo.InvariantCulture);
        AfterArchiveUploadRetryDelaySecondsText.Text = _settings.AfterArchiveUploadRetryDelaySeconds.ToString(CultureInfo.InvariantCulture);
        AfterArchiveUploadCustomHeadersText.Text = _settings.AfterArchiveUploadCustomHeaders ?? "";
        // The recommendation is recomputed on every load and is display-only; it does not change
        // PreviewMaxEntrySizeMb.
        PreviewRecommendationText.Text = BuildPreviewRecommendationText();
    }

    /// <summary>
    /// Input is validated first, then every control is copied into _settings, saved, the theme is
    /// applied and the dialog closes with a true result. Bad input never blocks saving: each bad
    /// number is silently replaced, e.g. a level of "30" or "abc" is saved as 6.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Levels 1 through 22 inclusive are accepted; anything else becomes 6.
        if (!int.TryParse(DefaultCompressionLevelText.Text, out var level) || level < 1 || level > 22)
        {
            level = 6;
        }

        // Zero is accepted here; only negative or non-numeric text is reset to 0.
        if (!int.TryParse(DefaultThreadsText.Text, out var threads) || threads < 0)
        {
            threads = 0;
        }

        // Block size must be positive; 0, a negative number or non-numeric text becomes 4.
        if (!int.TryParse(DefaultBlockMbText.Text, out var blockMb) || blockMb <= 0)
        {
            blockMb = 4;
        }

        // The preview cap must be at least 1; otherwise it becomes 64.
        if (!int.TryParse(PreviewMaxEntrySizeMbText.Text, out var previewMaxEntrySizeMb) || previewMaxEntrySizeMb < 1)
        {
            previewMaxEntrySizeMb = 64;
        }

        // A timeout under 5 seconds is rejected and becomes 120.
        if (!int.TryParse(AfterArchiveUploadTimeoutSecondsText.Text, out var uploadTimeoutSeconds) || uploadTimeoutSeconds < 5)
        {
            uploadTimeoutSeconds = 120;
        }

        // A retry count of 0 is kept; a negative number or non-numeric text becomes 1.
        if (!int.TryParse(AfterArchiveUploadRetryCountText.Text, out var uploadRetryCount) || uploadRetryCount < 0)
        {
            uploadRetryCount = 1;
        }

        // A zero delay is kept; a negative number or non-numeric text becomes 2.
        if (!int.TryParse(AfterArchiveUploadRetryDelaySecondsText.Text, out var uploadRetryDelaySeconds) || uploadRetryDelaySeconds < 0)
        {
            uploadRetryDelaySeconds = 2;
        }

        // A null selection falls back to a fixed default for each combo, here "professional-dark".
        _settings.Theme = ThemeCombo.SelectedItem as string ?? "professional-dark";
        _settings.DefaultCompressionMethod = DefaultCompressionMethodCombo.SelectedItem as string ?? "auto";
        _settings.DefaultCompressionLevel = level;
        _settings.DefaultCompressionStrategy = DefaultCompressionStrategyCombo.SelectedItem as string ?? "automatic";
        _settings.DefaultThreads = threads;
        _settings.DefaultBlockSizeMb = blockMb;
        // IsChecked is nullable; comparing it with true stores an indeterminate check box as
        // false.
        _settings.DefaultRecurseFolders = DefaultRecurseFoldersCheck.IsChecked == true;
        _settings.DefaultSolidArchive = DefaultSolidArchiveCheck.IsChecked == true;
        _settings.DefaultEnableDedup = DefaultDedupCheck.IsChecked == true;
        _settings.DefaultTrainDictionary = DefaultDictionaryCheck.IsChecked == true;
        _settings.DefaultEnableNestedDeflateRecompress = DefaultNestedDeflateCheck.IsChecked == true;
        // Text fields are trimmed before storing, so input made only of whitespace is saved as an
        // empty string.
        _settings.DefaultExcludePatterns = DefaultExcludePatternsText.Text.Trim();
        _settings.DefaultSplitSizeText = DefaultSplitSizeText.Text.Trim();
        _settings.DefaultArchivePasswordPolicy = DefaultArchivePasswordPolicyCombo.SelectedItem as string ?? "none";
        _settings.DefaultOpenArchiveWhenDone = DefaultOpenArchiveCheck.IsChecked == true;
        _settings.DefaultOpenExplorerWhenDone = DefaultOpenExplorerCheck.IsChecked == true;
        _settings.DefaultTestAfterCreate = DefaultTestAfterCheck.IsChecked == true;
        _settings.DefaultDeleteAfterCreate = DefaultDeleteAfterCheck.IsChecked == true;
        _settings.DefaultUseOptimumRamForCompress = DefaultOptimumRamCompressCheck.IsChecked == true;
        _settings.DefaultExtractOverwriteBehavior = DefaultExtractOverwriteBehaviorCombo.SelectedItem as string ?? "ask";
        _settings.DefaultOverwriteOnExtract = DefaultOverwriteCheck.IsChecked == true;
        _settings.DefaultFlatExtract = DefaultFlatCheck.IsChecked == true;
        _settings.DefaultUseOptimumRamForExtract = DefaultOptimumRamExtractCheck.IsChecked == true;
        _settings.AutoTestArchiveOnExtract = AutoTestArchiveOnExtractCheck.IsChecked == true;
        _settings.AskBeforeReplaceArchive = AskBeforeReplaceCheck.IsChecked == true;
        _settings.StartWithLogVisible = StartWithLogVisibleCheck.IsChecked == true;
        _settings.OpenLastArchiveOnStartup = OpenLastArchiveOnStartupCheck.IsChecked == true;
        _settings.PreviewMaxEntrySizeMb = previewMaxEntrySizeMb;
        _settings.AfterArchiveEmailTo = AfterArchiveEmailText.Text.Trim();
        _settings.AfterArchiveUploadTarget = AfterArchiveUploadText.Text.Trim();
        _settings.AfterArchiveUploadApiKey = AfterArchiveUploadApiKeyText.Text.Trim();
        _settings.AfterArchiveUploadTimeoutSeconds = uploadTimeoutSeconds;
        _settings.AfterArchiveUploadRetryCount = uploadRetryCount;
        _settings.AfterArchiveUploadRetryDelaySeconds = uploadRetryDelaySeconds;
        _settings.AfterArchiveUploadCustomHeaders = AfterArchiveUploadCustomHeadersText.Text.Trim();

        // Only this handler saves or applies a theme, so closing the window any other way leaves
        // both the stored settings and the current theme unchanged.
        AppSettingsStore.Save(_settings);
        ThemeManager.ApplyTheme(_settings.Theme);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Suggests a preview cap of one sixteenth of the available memory, in MB, clamped to 16–512.
    /// For example, 4096 MB available gives 256; 16384 MB gives 1024, clamped down to 512.
    /// </summary>
    private static string BuildPreviewRecommendationText()
    {
        var gcInfo = GC.GetGCMemoryInfo();
        var availableBytes = gcInfo.TotalAvailableMemoryBytes;
        // A non-positive reading is treated as unknown and replaced by an estimate.
        if (availableBytes <= 0)
        {
            // The estimate is four times the working set, but at least 256 MB. For example, a 100
            // MB working set gives 400 MB, which leads to a recommendation of 25.
            availableBytes = Math.Max(256L * 1024 * 1024, Environment.WorkingSet * 4);
        }

        // Integer division truncates before clamping; for example, 300 MB available gives 18, not
        // 18.75.
        var recommendedMb = (int)Math.Clamp(availableBytes / (16L * 1024 * 1024), 16, 512);
        return $"Recommended for this PC: {recommendedMb} MB preview cap (based on available memory).";
    }
}
