/*
 * Cleans up paths passed by a shell verb. It strips whitespace and quotes, makes each path
 * absolute, and trims trailing separators without breaking drive roots. It then keeps only paths
 * that can be found and removes duplicates, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WinTON;

/// <summary>Shell verbs may pass paths that <see cref="File.Exists(string)"/> misses; fall back to probing attributes.</summary>
internal static class ShellPathValidation
{
    internal static bool ExistsForShellSelection(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
            return true;
        try
        {
            // Reading the attributes can succeed for entries that both Exists checks miss. Any
            // exception, including a path that is too long, counts as absent.
            _ = File.GetAttributes(path);
            return true;
        }
        catch (PathTooLongException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    internal static List<string> NormalizeShellSelectedPaths(IEnumerable<string> rawPaths) =>
        rawPaths
            .Select(p => p.Trim().Trim('"'))
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p =>
            {
                try
                {
                    return Path.GetFullPath(p);
                }
                catch
                {
                    // A path that cannot be resolved is kept as typed and left to the existence
                    // check.
                    return p;
                }
            })
            .Select(TrimTrailingSeparatorsSafely)
            .Where(ExistsForShellSelection)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Avoids stripping a volume root like <c>E:\</c> to <c>E:</c>, which would resolve to the current directory on drive E.</summary>
    internal static string TrimTrailingSeparatorsSafely(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;

        // For "E:\", the root equals the path, so it is returned intact. "E:\Docs\" becomes
        // "E:\Docs".
        var root = Path.GetPathRoot(path) ?? "";
        if (root.Length > 0 && string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
            return path;

        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
