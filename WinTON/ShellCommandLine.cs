using System.Runtime.InteropServices;

namespace WinTON;

/// <summary>Splits a full process command line using the Windows shell parser (standard quoting rules).</summary>
internal static class ShellCommandLine
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(
        [MarshalAs(UnmanagedType.LPWStr)] string? lpCmdLine,
        out int pNumArgs);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Returns paths after the first /add or -add (case-insensitive). Uses Shell32 tokenization so quoted
    /// paths with spaces (common when sent from Explorer) stay intact.
    /// </summary>
    public static IReadOnlyList<string> SplitArgumentsAfterAddVerb(string fullCommandLine)
    {
        if (string.IsNullOrWhiteSpace(fullCommandLine))
        {
            return Array.Empty<string>();
        }

        // Shell32 tokenizing keeps quoted paths that contain spaces as single arguments.
        var all = SplitToArgs(fullCommandLine);
        if (all.Length < 2)
        {
            return Array.Empty<string>();
        }

        // Starts at 1 so the executable path in argv[0] can never be taken for the verb.
        for (var i = 1; i < all.Length; i++)
        {
            // Quotes are stripped as well, so a verb written as a quoted "/add" still matches.
            var t = all[i].Trim().Trim('"');
            if (t.Equals("/add", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("-add", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first /add counts. Anything after it, including a second /add, is
                // passed on as a path.
                return all.Skip(i + 1).ToList();
            }
        }

        return Array.Empty<string>();
    }

    private static string[] SplitToArgs(string commandLine)
    {
        // An empty result is returned both on failure and when there are zero arguments, so a bad
        // command line just yields no paths.
        var argv = CommandLineToArgvW(commandLine, out var n);
        if (argv == IntPtr.Zero || n <= 0)
        {
            return Array.Empty<string>();
        }

        try
        {
            var result = new string[n];
            for (var i = 0; i < n; i++)
            {
                // argv is an array of pointers to wide strings, and each element is IntPtr.Size
                // wide.
                var ptr = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                result[i] = Marshal.PtrToStringUni(ptr) ?? "";
            }

            return result;
        }
        finally
        {
            // The whole argv block is one allocation that has to be freed with LocalFree, even if
            // reading the strings fails.
            _ = LocalFree(argv);
        }
    }
}
