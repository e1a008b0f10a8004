/*
 * Prompts for a password: OK copies the box text into Password and closes with DialogResult true,
 * while Cancel closes with false and leaves Password empty.
 */
using System.Windows;

namespace WinTON;

public partial class PasswordDialog : Window
{
    public string Password { get; private set; } = "";

    public PasswordDialog(string prompt)
    {
        InitializeComponent();
        PromptText.Text = prompt;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Password = PwdBox.Password;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
