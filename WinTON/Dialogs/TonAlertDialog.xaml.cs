/*
 * A modal alert window that shows a title and message and closes with a true result when OK is
 * clicked. The title colour depends on the severity.
 */
using System.Windows;
using System.Windows.Media;

namespace WinTON.Dialogs;

public partial class TonAlertDialog : Window
{
    public TonAlertDialog(string title, string message, MessageSeverity severity = MessageSeverity.Information)
    {
        InitializeComponent();
        Title = title;
        TitleBlock.Text = title;
        MessageBlock.Text = message;
        // Warnings get orange and errors get red. Information, or any other severity, uses the
        // theme's BrushText resource, and FindResource throws if no such key is in scope.
        TitleBlock.Foreground = severity switch
        {
            MessageSeverity.Warning => new SolidColorBrush(Color.FromRgb(255, 200, 120)),
            MessageSeverity.Error => new SolidColorBrush(Color.FromRgb(255, 120, 120)),
            _ => (Brush)FindResource("BrushText"),
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
