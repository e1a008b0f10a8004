/*
 * A window for editing the quick-compress profile. It fills the text boxes and check boxes from
 * the stored profile or from the defaults. On save it checks the level, builds a new profile from
 * the controls and writes it through ShellProfileStore. Success and failure are both reported with
 * themed messages.
 */
using System;
using System.Windows;

namespace WinTON;

public partial class ShellProfileEditorWindow : Window
{
    public ShellProfileEditorWindow()
    {
        InitializeComponent();
        // TryLoad returns null when the file is missing or unreadable, so the defaults fill the
        // form.
        var p = ShellProfileStore.TryLoad() ?? ShellCompressProfile.CreateDefault();
        LoadProfile(p);
    }

    private void LoadProfile(ShellCompressProfile p)
    {
        MethodBox.Text = p.Method;
        LevelBox.Text = p.Level.ToString();
        ThreadsBox.Text = p.Threads.ToString();
        ChkRecursive.IsChecked = p.Recursive;
        ChkSolid.IsChecked = p.Solid;
        ChkStripMeta.IsChecked = p.StripMetadata;
        ChkStripTime.IsChecked = p.StripTimestamps;
        ChkDedup.IsChecked = p.EnableDedup;
        ChkTrainDict.IsChecked = p.TrainDictionary;
        ChkNestedDeflate.IsChecked = p.EnableNestedDeflateRecompress;
        StrategyBox.Text = p.Strategy;
    }

    /// <summary>
    /// Reset only refills the controls. Nothing is written until Save.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e) =>
        LoadProfile(ShellCompressProfile.CreateDefault());

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The level must parse as a whole number from 1 to 22. Otherwise a warning is shown and
        // the window stays open.
        if (!int.TryParse(LevelBox.Text.Trim(), out var level) || level is < 1 or > 22)
        {
            ThemedMessage.Show(this, "Level must be between 1 and 22.", "Profile", MessageSeverity.Warning);
            return;
        }

        // Text that fails to parse leaves 0, and negative values are clamped to 0. So "abc" and
        // "-4" both store 0.
        int.TryParse(ThreadsBox.Text.Trim(), out var threads);
        if (threads < 0)
            threads = 0;

        var prof = new ShellCompressProfile
        {
            Method = MethodBox.Text.Trim(),
            Level = level,
            Threads = threads,
            Strategy = string.IsNullOrEmpty(StrategyBox.Text.Trim()) ? "automatic" : StrategyBox.Text.Trim(),
            Recursive = ChkRecursive.IsChecked == true,
            Solid = ChkSolid.IsChecked == true,
            StripMetadata = ChkStripMeta.IsChecked == true,
            StripTimestamps = ChkStripTime.IsChecked == true,
            EnableDedup = ChkDedup.IsChecked == true,
            TrainDictionary = ChkTrainDict.IsChecked == true,
            EnableNestedDeflateRecompress = ChkNestedDeflate.IsChecked == true,
        };

        try
        {
            ShellProfileStore.Save(prof);
            ThemedMessage.Show(this, "Saved to:\n" + ShellProfileStore.ProfilePath, "Profile", MessageSeverity.Information);
            // Set only after Save returns, so the caller sees true only when the file was written.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the formatted error, so the user can try
            // again.
            ThemedMessage.Show(this, GuiFeedback.FormatException(ex), "Profile", MessageSeverity.Error);
        }
    }
}
