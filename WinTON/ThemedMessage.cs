/*
 * Shows the themed alert and confirm dialogs modally. They are centred on the owner when one is
 * given, and on the screen otherwise.
 */
using System.Windows;
using WinTON.Dialogs;

namespace WinTON;

internal static class ThemedMessage
{
    internal static void Show(Window? owner, string message, string title, MessageSeverity severity = MessageSeverity.Information)
    {
        var dialog = new TonAlertDialog(title, message, severity)
        {
            Owner = owner,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        dialog.ShowDialog();
    }

    internal static bool Confirm(Window? owner, string message, string title)
    {
        var dialog = new TonConfirmDialog(title, message)
        {
            Owner = owner,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // Only an explicit true result counts as a confirmation.
        return dialog.ShowDialog() == true;
    }
}
