using System.IO;
using System.Text.Json;

namespace WinTON;

internal sealed record RecentArchive(string Path, DateTime LastOpenedUtc);

/// <summary>Recently opened archives, newest first, in <c>recent_archives.json</c> beside the settings.</summary>
internal static class RecentArchivesStore
{
    private const int MaxItems = 20;

    private static string FilePath => Path.Combine(AppSettingsStore.SettingsDirectory, "recent_archives.json");

    /// <summary>The list; empty when the file is missing or unreadable.</summary>
    internal static IReadOnlyList<RecentArchive> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<RecentArchive>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return [];
    }

    /// <summary>Moves the archive to the top with the current time; failures to save are ignored.</summary>
    internal static void RecordOpened(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        var items = Load().Where(x => !string.Equals(x.Path, full, StringComparison.OrdinalIgnoreCase)).ToList();
        items.Insert(0, new RecentArchive(full, DateTime.UtcNow));
        try
        {
            Directory.CreateDirectory(AppSettingsStore.SettingsDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items.Take(MaxItems)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
