using System.CommandLine;
using System.Windows;

namespace WinTON;

/// <summary>
/// The start: command words run the same root command as the <c>ton</c> program in a console;
/// anything else applies the saved theme and opens the main window (which hides itself for shell verbs).
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (WinTonCliMode.ShouldHandleAsCli(e.Args))
        {
            WindowsConsoleAttach.EnsureForCli();
            Shutdown(Ton.Cli.Program.CreateRootCommand().Invoke(e.Args));
            return;
        }

        ThemeManager.ApplyTheme(AppSettingsStore.Load().Theme);
        var main = new MainWindow(e.Args);
        MainWindow = main;
        main.Show();
    }
}
