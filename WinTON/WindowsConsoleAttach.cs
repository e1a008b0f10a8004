/*
 * Makes sure the process has a console before CLI output. If one already exists it does nothing.
 * Otherwise it attaches to the parent process's console, and allocates a new console when
 * attaching fails.
 */
using System.Runtime.InteropServices;

namespace WinTON;

/// <summary>Gives a GUI process a console when invoked from cmd/PowerShell.</summary>
internal static class WindowsConsoleAttach
{
    /// <summary>
    /// The Win32 ATTACH_PARENT_PROCESS value, which asks AttachConsole for the parent's console.
    /// </summary>
    private const uint AttachParentProcess = 0xFFFFFFFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint dwProcessId);

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    public static void EnsureForCli()
    {
        if (GetConsoleWindow() != nint.Zero)
            return;
        if (!AttachConsole(AttachParentProcess))
            AllocConsole();
    }
}
