/*
 * Works out what a launch from Explorer or the command line asked for: open an archive, show the
 * extract dialog, extract in place, or add the selected paths to an archive. It reads both the
 * args given to Main and Environment.GetCommandLineArgs, because the add switch may appear in only
 * one of them. Add paths pass through ShellPathValidation, with fallbacks that reparse the raw
 * command line. If every fallback comes back empty, it rewrites the per-user context-menu registry
 * entries. IsVerbOnlyUi reuses Parse to decide whether the launch is purely a shell verb.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace WinTON;

internal static class ShellLaunch
{
    /// <summary>
    /// Parses the same argv the shell uses: first token is <c>WinTON.exe</c>, subsequent tokens are paths.
    /// Accepts <c>/add</c> switch-style layout, paths after <c>/add</c>, or paths after the executable when switch is dropped.
    /// </summary>
    public static (ShellLaunchKind Kind, IReadOnlyList<string> Args) Parse(string[] args)
    {
        // Null is treated as no arguments, so the later Length checks hold.
        args ??= Array.Empty<string>();
        // Element 0 is the executable path, which is why it is skipped further down.
        var sys = Environment.GetCommandLineArgs();

        var addMan = IndexOfAddVerb(args);
        var addSys = IndexOfAddVerb(sys);

        // If neither stream has an add switch, the launch is an extract verb, an archive to open,
        // or nothing.
        if (addMan < 0 && addSys < 0)
        {
            // Managed args are used when there are any. Otherwise the process command line minus
            // the executable is used.
            var rest = args.Length > 0 ? args : sys.Skip(1).ToArray();
            if (rest.Length == 0)
                return (ShellLaunchKind.None, Array.Empty<string>());

            // Only the first non-blank token after the switch is kept, and it is not checked for
            // existence. A switch with nothing after it yields None.
            if (rest[0].Equals("/extract", StringComparison.OrdinalIgnoreCase) ||
                rest[0].Equals("-extract", StringComparison.OrdinalIgnoreCase))
            {
                var a = rest.Skip(1).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                return a != null
                    ? (ShellLaunchKind.ExtractDialog, [a])
                    : (ShellLaunchKind.None, Array.Empty<string>());
            }

            // The comparison is exact, so this branch is not caught by the /extract check above.
            // It keeps the same first-token rule.
            if (rest[0].Equals("/extracthere", StringComparison.OrdinalIgnoreCase) ||
                rest[0].Equals("-extracthere", StringComparison.OrdinalIgnoreCase))
            {
                var a = rest.Skip(1).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                return a != null
                    ? (ShellLaunchKind.ExtractHere, [a])
                    : (ShellLaunchKind.None, Array.Empty<string>());
            }

            // The first existing file that ends in .ton, or is a numbered split part, is opened.
            // Missing files and files of other types are skipped. If none match, the result is
            // None.
            foreach (var p in rest)
            {
                if (string.IsNullOrWhiteSpace(p))
                    continue;
                if (!File.Exists(p))
                    continue;
                if (p.EndsWith(".ton", StringComparison.OrdinalIgnoreCase) || IsSplitArchivePart(p))
                    return (ShellLaunchKind.OpenArchive, [p]);
            }

            return (ShellLaunchKind.None, Array.Empty<string>());
        }

        // The fallbacks run in this order: paths after the switch in both streams, then the raw
        // command line split after the add verb, then every argument that is not a switch.
        var merged = MergeAddPathsFromSources(args, addMan, sys, addSys);
        if (merged.Count == 0)
            merged = ShellPathValidation.NormalizeShellSelectedPaths(ShellCommandLine.SplitArgumentsAfterAddVerb(Environment.CommandLine));
        if (merged.Count == 0)
            merged = ShellPathValidation.NormalizeShellSelectedPaths(CollectCandidatePathArgs(args, sys));
        // An empty list is still returned as AddPaths. The registry repair is only a side effect.
        if (merged.Count == 0)
            TryRepairAddVerbRegistry();
        return (ShellLaunchKind.AddPaths, merged);
    }

    /// <summary>
    /// Returns the first index of /add or -add, ignoring case, or -1 when there is none.
    /// </summary>
    private static int IndexOfAddVerb(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].Equals("/add", StringComparison.OrdinalIgnoreCase) ||
                args[i].Equals("-add", StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    /// <summary>Explorer/Windows may expose <c>/add</c> only in one argv stream; merge both with <see cref="StringComparer.OrdinalIgnoreCase"/> dedupe.</summary>
    private static List<string> MergeAddPathsFromSources(string[] managedArgs, int addManaged, string[] systemArgs, int addSys)
    {
        var merged = new List<string>();

        void AppendFrom(string[] source, int addIdx)
        {
            if (addIdx < 0)
                return;
            foreach (var raw in NormalizeExistingPaths(source.Skip(addIdx + 1)))
            {
                if (merged.Contains(raw, StringComparer.OrdinalIgnoreCase))
                    continue;
                merged.Add(raw);
            }
        }

        // System args are appended first, so their form is the one kept when both streams carry
        // the same path with a different case.
        AppendFrom(systemArgs, addSys);
        AppendFrom(managedArgs, addManaged);
        return merged;
    }

    private static List<string> NormalizeExistingPaths(IEnumerable<string> rawPaths) =>
        ShellPathValidation.NormalizeShellSelectedPaths(rawPaths);

    /// <summary>
    /// When both <c>/add</c> scans miss, still surface non-switch arguments after the launcher token.
    /// </summary>
    private static IReadOnlyList<string> CollectCandidatePathArgs(string[] managedArgs, string[] systemArgs)
    {
        // Drops the switch tokens and anything ending in .exe, such as the launcher itself.
        bool IsSwitch(string s) =>
            s.Equals("/add", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("-add", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("/extract", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("-extract", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("/extracthere", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("-extracthere", StringComparison.OrdinalIgnoreCase);

        var list = new List<string>();

        void Collect(IEnumerable<string> src)
        {
            foreach (var raw in src)
            {
                var t = raw.Trim();
                if (string.IsNullOrWhiteSpace(t) || IsSwitch(t) || t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                list.Add(t);
            }
        }

        // The result may hold duplicates. The caller runs it through NormalizeShellSelectedPaths,
        // which removes them.
        Collect(systemArgs.Skip(1));
        Collect(managedArgs);
        return list;
    }

    /// <summary>
    /// Re-registers the per-user "Add to archive" context-menu verb with a <c>command</c> key pointing at this binary.
    /// </summary>
    private static void TryRepairAddVerbRegistry()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
                return;

            // Explorer puts the selected item's path in place of %1.
            var commandLine = $"\"{exe}\" /add \"%1\"";
            // The same verb is written under AllFilesystemObjects, under * for all files, and
            // under Directory. Each key gets a display text, the Document multi-select model, an
            // icon taken from the executable, and a command subkey.
            const string shellRoot = @"Software\Classes\AllFilesystemObjects\shell\TonAddToArchive";
            using var allKey = Registry.CurrentUser.CreateSubKey(shellRoot);
            allKey?.SetValue("", "Add to WinTON &archive...");
            allKey?.SetValue("MultiSelectModel", "Document");
            allKey?.SetValue("Icon", $"{exe},0");
            using var cmdAll = Registry.CurrentUser.CreateSubKey(shellRoot + @"\command");
            cmdAll?.SetValue("", commandLine);

            const string fileCatchAll = @"Software\Classes\*\shell\TonAddToArchive";
            using var fileKey = Registry.CurrentUser.CreateSubKey(fileCatchAll);
            fileKey?.SetValue("", "Add to WinTON &archive...");
            fileKey?.SetValue("MultiSelectModel", "Document");
            fileKey?.SetValue("Icon", $"{exe},0");
            using var cmdFile = Registry.CurrentUser.CreateSubKey(fileCatchAll + @"\command");
            cmdFile?.SetValue("", commandLine);

            const string dirCatchAll = @"Software\Classes\Directory\shell\TonAddToArchive";
            using var dirKey = Registry.CurrentUser.CreateSubKey(dirCatchAll);
            dirKey?.SetValue("", "Add to WinTON &archive...");
            dirKey?.SetValue("MultiSelectModel", "Document");
            dirKey?.SetValue("Icon", $"{exe},0");
            using var cmdDir = Registry.CurrentUser.CreateSubKey(dirCatchAll + @"\command");
            cmdDir?.SetValue("", commandLine);
        }
        catch
        {
            // Registry may be unavailable; retry on next launch.
        }
    }

    /// <summary>
    /// True when the process is only showing the WPF shell around an Explorer verb (no archive work yet).
    /// </summary>
    public static bool IsVerbOnlyUi(string[] args)
    {
        // Parse runs again here, so the registry repair can also happen as a side effect of this
        // call.
        var (kind, paths) = Parse(args);
        return kind switch
        {
            ShellLaunchKind.AddPaths => true,
            ShellLaunchKind.ExtractDialog when paths.Count > 0 => true,
            ShellLaunchKind.ExtractHere when paths.Count > 0 => true,
            _ => false,
        };
    }

    /// <summary>
    /// Matches names like data.ton.003. Here GetFileNameWithoutExtension gives "data.ton", and the
    /// extension ".003" is all digits. "data.ton." has an empty extension and fails the Length
    /// check.
    /// </summary>
    private static bool IsSplitArchivePart(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        if (!name.EndsWith(".ton", StringComparison.OrdinalIgnoreCase))
            return false;
        var ext = Path.GetExtension(path);
        return ext.Length > 1 && ext[1..].All(char.IsDigit);
    }
}
