/*
 * Shows the executing assembly's version number in the window's version text.
 */
using System.Reflection;
using System.Windows;

namespace WinTON;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
    }
}
