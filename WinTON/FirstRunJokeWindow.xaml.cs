/*
 * Dialog whose OK button closes it with a true dialog result.
 */
using System.Windows;

namespace WinTON;

public partial class FirstRunJokeWindow : Window
{
    public FirstRunJokeWindow()
    {
        InitializeComponent();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
