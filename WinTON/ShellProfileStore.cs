/*
 * Reads and writes the quick-compress profile as indented camelCase JSON under the user's local
 * application data folder. When the current file is absent, it falls back to a file in an older
 * folder. Loading swallows every error and returns null, while saving lets exceptions reach the
 * caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace WinTON;

internal static class ShellProfileStore
{
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    internal static string ProfileDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinTON");

    internal static string ProfilePath => Path.Combine(ProfileDirectory, "shell_quick_compress.json");

    private static string LegacyProfilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TON Archive", "shell_quick_compress.json");

    internal static ShellCompressProfile? TryLoad()
    {
        try
        {
            var p = ProfilePath;
            // The older file is only ever read. Save always writes to ProfilePath, so later loads
            // use the new file.
            if (!File.Exists(p) && File.Exists(LegacyProfilePath)) p = LegacyProfilePath;
            if (!File.Exists(p)) return null;
            var json = File.ReadAllText(p);
            return JsonSerializer.Deserialize<ShellCompressProfile>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    internal static void Save(ShellCompressProfile profile)
    {
        // The folder is created first so that WriteAllText does not fail on a first save.
        Directory.CreateDirectory(ProfileDirectory);
        var json = JsonSerializer.Serialize(profile, JsonOptions);
        File.WriteAllText(ProfilePath, json);
    }
}
