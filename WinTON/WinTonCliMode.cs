/*
 * Decides from the first argument alone whether the process should run as a console command
 * instead of the GUI. The token is trimmed and matched, ignoring case, against a fixed set of
 * subcommands and help or version switches. No arguments, a blank first token, or a shell verb
 * switch all return false.
 */
using System;
using System.Collections.Generic;

namespace WinTON;

/// <summary>
/// Recognizes CLI-style first-token subcommands.
/// Explorer shell verbs are <c>/add</c>, <c>/extract</c>, <c>/extracthere</c> — those run the WPF shell, not CLI.
/// </summary>
internal static class WinTonCliMode
{
    private static readonly HashSet<string> CliFirstTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "compress", "extract", "list", "test", "info", "benchmark", "help", "-h", "--help", "/?", "-?", "/h",
        "--version",
    };

    public static bool ShouldHandleAsCli(string[] args)
    {
        args ??= Array.Empty<string>();
        if (args.Length == 0)
            return false;

        var t0 = args[0].Trim();
        if (t0.Length == 0)
            return false;

        // Shell verb switches are ruled out before the lookup, so they always lead to the WPF
        // shell. The bare word extract is still a CLI command.
        if (t0.Equals("/add", StringComparison.OrdinalIgnoreCase) ||
            t0.Equals("-add", StringComparison.OrdinalIgnoreCase) ||
            t0.Equals("/extract", StringComparison.OrdinalIgnoreCase) ||
            t0.Equals("-extract", StringComparison.OrdinalIgnoreCase) ||
            t0.Equals("/extracthere", StringComparison.OrdinalIgnoreCase) ||
            t0.Equals("-extracthere", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return CliFirstTokens.Contains(t0);
    }
}
