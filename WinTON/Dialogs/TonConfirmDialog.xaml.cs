using System.Windows;
using System.Windows.Media;

namespace WinTON.Dialogs;

/// <summary>Yes/No question in the style of <see cref="TonAlertDialog"/>; ShowDialog gives true for Yes.</summary>
public partial class TonConfirmDialog : Window
{
    public TonConfirmDialog(string title, string message)
    {
        InitializeComponent();
        Title = title;
        TitleBlock.Text = title;
        MessageBlock.Text = message;
        TitleBlock.Foreground = (Brush)FindResource("BrushText");
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
