using System.IO;
using System.Text.Json;

namespace WinTON;

/// <summary>Keeps <see cref="AppSettings"/> as <c>settings.json</c> in the WinTON folder under local application data.</summary>
internal static class AppSettingsStore
{
    internal static string SettingsDirectory => ShellProfileStore.ProfileDirectory;

    private static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>The saved settings; defaults when the file is missing or unreadable.</summary>
    internal static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), ShellProfileStore.JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new AppSettings();
    }

    internal static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, ShellProfileStore.JsonOptions));
    }
}
