/*
 * A dialog that edits a command line, with the caret placed at the end once the window loads. Run
 * stores the text in CommandLine and returns true; any other close leaves it empty.
 */
using System.Windows;

namespace WinTON;

public partial class CommandConsoleWindow : Window
{
    public string CommandLine { get; private set; } = "";

    public CommandConsoleWindow(string? initialText)
    {
        InitializeComponent();
        CommandBox.Text = initialText ?? "";
        Loaded += (_, _) =>
        {
            CommandBox.Focus();
            CommandBox.CaretIndex = CommandBox.Text.Length;
        };
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        CommandLine = CommandBox.Text;
        DialogResult = true;
        Close();
    }
}
