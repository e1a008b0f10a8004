/*
 * Shows archive info text, with two buttons that swap the box to lexicon key text. The key
 * delegates are called on each click rather than when the window opens. A null result shows a
 * fallback message, and Info restores the original text.
 */
using System.Windows;

namespace WinTON;

public partial class ArchiveInfoWindow : Window
{
    private readonly string _infoText;
    private readonly Func<string?> _wordKey;
    private readonly Func<string?> _patternKey;

    public ArchiveInfoWindow(string infoText, Func<string?> wordKey, Func<string?> patternKey)
    {
        InitializeComponent();
        _infoText = infoText;
        _wordKey = wordKey;
        _patternKey = patternKey;
        InfoBox.Text = infoText;
    }

    private void Info_Click(object sender, RoutedEventArgs e) => InfoBox.Text = _infoText;

    private void WordKey_Click(object sender, RoutedEventArgs e)
        => InfoBox.Text = _wordKey() ?? "This archive has no lexicon word-list key.";

    private void PatternKey_Click(object sender, RoutedEventArgs e)
        => InfoBox.Text = _patternKey() ?? "This archive has no lexicon pattern-list key.";
}
