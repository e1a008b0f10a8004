/*
 * Switches the application's colour theme by pointing a single merged resource dictionary at a
 * theme XAML file chosen by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WinTON;

internal static class ThemeManager
{
    private static readonly Dictionary<string, string> ThemeMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["professional-dark"] = "Themes/ProfessionalDark.xaml",
        ["midnight-blue"] = "Themes/MidnightBlue.xaml",
        ["graphite"] = "Themes/Graphite.xaml",
    };

    /// <summary>
    /// Sorted by name, ignoring the order of the map.
    /// </summary>
    internal static IReadOnlyList<string> ThemeNames => ThemeMap.Keys.OrderBy(x => x).ToArray();

    internal static void ApplyTheme(string? themeName)
    {
        var app = Application.Current;
        if (app == null) return;

        var key = themeName ?? "professional-dark";
        // A null or unknown name falls back to professional-dark. The lookup ignores case.
        if (!ThemeMap.TryGetValue(key, out var source)) source = ThemeMap["professional-dark"];

        var merged = app.Resources.MergedDictionaries;
        // An existing theme dictionary is found by "Themes/" in its Source and retargeted in
        // place. If there is none, the new one goes first, so dictionaries merged after it take
        // precedence.
        var theme = merged.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Themes/", StringComparison.OrdinalIgnoreCase));
        var target = new Uri(source, UriKind.Relative);

        if (theme != null)
        {
            theme.Source = target;
        }
        else
        {
            merged.Insert(0, new ResourceDictionary { Source = target });
        }
    }
}
