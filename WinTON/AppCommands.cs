using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace WinTON;

/// <summary>Parsing for the main window's command line (Commands menu).</summary>
internal static class AppCommands
{
    /// <summary>Trims the input and drops one leading <c>&gt;</c>, as the help text allows.</summary>
    internal static string NormalizeInput(string? input)
    {
        var t = (input ?? "").Trim();
        return t.StartsWith('>') ? t[1..].TrimStart() : t;
    }

    /// <summary>Splits at the first white space: the verb in lower case, and the rest.</summary>
    internal static (string Verb, string Arguments) SplitVerb(string input)
    {
        var t = input.Trim();
        var i = t.IndexOfAny([' ', '\t']);
        return i < 0
            ? (t.ToLowerInvariant(), "")
            : (t[..i].ToLowerInvariant(), t[(i + 1)..].TrimStart());
    }

    /// <summary>Parses <c>/pattern/</c> or <c>/pattern/i</c> (ignore case).</summary>
    internal static bool TryParseRegexSlashSyntax(string text, [NotNullWhen(true)] out Regex? regex, out string error)
    {
        regex = null;
        var t = text.Trim();
        var close = t.LastIndexOf('/');
        if (t.Length < 2 || t[0] != '/' || close == 0)
        {
            error = "Expected /pattern/ or /pattern/i.";
            return false;
        }

        var flags = t[(close + 1)..];
        if (flags is not ("" or "i"))
        {
            error = $"Unknown regex flag(s) '{flags}'; only i is supported.";
            return false;
        }

        var options = RegexOptions.CultureInvariant | (flags == "i" ? RegexOptions.IgnoreCase : RegexOptions.None);
        try
        {
            regex = new Regex(t[1..close], options);
            error = "";
            return true;
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
