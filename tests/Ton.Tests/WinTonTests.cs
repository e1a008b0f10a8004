/*
 * Tests the settings stores and the command-line and shell parsing helpers of WinTON. The
 * constructor points XDG_DATA_HOME at a folder inside the temporary tree and checks that
 * AppSettingsStore.SettingsDirectory now lies under it, so every store in the tests reads and
 * writes there. Dispose restores the saved value and deletes the tree. The variable is
 * process-wide, so the AppData collection keeps these tests from running in parallel with each
 * other.
 */
using Ton.Core.Archive;
using Ton.Core.Format;
using WinTON;

namespace Ton.Tests;

/// <summary>WinTON's non-WPF parts; local application data points at a temporary folder.</summary>
[Collection("AppData")]
public class WinTonTests : IDisposable
{
    private readonly TempTree _tree = new();
    /// <summary>
    /// Saved so Dispose can put back the previous value; a null leaves the variable unset again.
    /// </summary>
    private readonly string? _savedXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public WinTonTests()
    {
        var appData = Directory.CreateDirectory(Path.Combine(_tree.Root, "appdata")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
        // Fails early if the store would still point at the real settings folder.
        Assert.StartsWith(appData, AppSettingsStore.SettingsDirectory);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedXdg);
        _tree.Dispose();
    }

    private string SettingsFile(string name)
    {
        // Tests write damaged files here before any store has created the folder.
        Directory.CreateDirectory(AppSettingsStore.SettingsDirectory);
        return Path.Combine(AppSettingsStore.SettingsDirectory, name);
    }

    [Fact]
    public void ShellLaunch_ParsesEachVerbAndAnArchiveArgument()
    {
        var archive = Path.Combine(_tree.Root, "a.ton");
        File.WriteAllText(archive, "x");
        File.WriteAllText(archive + ".001", "x");
        var readme = _tree.DataPath("readme.txt");

        // An empty argument before the archive is skipped, and the verb may start with / or -.
        Assert.Equal((ShellLaunchKind.ExtractDialog, string.Join("|", archive)), Parse("/extract", "", archive));
        Assert.Equal((ShellLaunchKind.ExtractHere, string.Join("|", archive)), Parse("-extracthere", archive));
        // A verb with no archive gives nothing to do.
        Assert.Equal((ShellLaunchKind.None, ""), Parse("/extract"));
        // Without a verb, the archive among the arguments is opened and the text file ignored; a
        // .001 part also counts as an archive.
        Assert.Equal((ShellLaunchKind.OpenArchive, string.Join("|", archive)), Parse(readme, archive));
        Assert.Equal((ShellLaunchKind.OpenArchive, string.Join("|", archive + ".001")), Parse(archive + ".001"));
        Assert.Equal((ShellLaunchKind.None, ""), Parse(readme));
        // For /add, quotes are stripped and the trailing separator trimmed; the upper-cased readme
        // path and missing.txt do not appear in the result.
        Assert.Equal((ShellLaunchKind.AddPaths, string.Join("|", readme, _tree.Data)),
            Parse("/add", $"\"{readme}\"", _tree.Data + Path.DirectorySeparatorChar, readme.ToUpperInvariant(), "missing.txt"));
        // A leading verb makes the launch verb-only; a bare archive does not.
        Assert.True(ShellLaunch.IsVerbOnlyUi(["/extracthere", archive]));
        Assert.False(ShellLaunch.IsVerbOnlyUi([archive]));

        static (ShellLaunchKind, string) Parse(params string[] args)
        {
            var (kind, paths) = ShellLaunch.Parse(args);
            // Joining with | lets whole results be compared as single tuples.
            return (kind, string.Join("|", paths));
        }
    }

    [Theory]
    [InlineData("list", true)]
    [InlineData("TEST", true)]
    [InlineData("--version", true)]
    [InlineData("/extract", false)]
    [InlineData("-add", false)]
    [InlineData("archive.ton", false)]
    [InlineData("  ", false)]
    public void WinTonCliMode_OnlyTheFirstWordDecides(string first, bool cli)
    {
        // Only the first argument is looked at: plain command words match in any case, while slash
        // or dash verbs, file names and blank text do not.
        Assert.Equal(cli, WinTonCliMode.ShouldHandleAsCli([first, "list"]));
    }

    [Fact]
    public void AppCommands_NormalizeSplitAndParseSlashRegex()
    {
        // Outer spaces and a leading > prompt mark are removed.
        Assert.Equal("find readme", AppCommands.NormalizeInput("  >  find readme "));
        // The verb is lower-cased and split off at the first space; the rest keeps its inner
        // spaces.
        Assert.Equal(("goto", "data/sub  x"), AppCommands.SplitVerb("GoTo data/sub  x"));
        Assert.Equal(("info", ""), AppCommands.SplitVerb("info"));

        // Slash syntax is /pattern/flags, with i for case-insensitive.
        Assert.True(AppCommands.TryParseRegexSlashSyntax("/ab+c/i", out var rx, out _));
        Assert.Matches(rx, "xABBC");
        // The pattern ends at the last slash, so a/b keeps its inner slash and, with no flag,
        // matches case-sensitively.
        Assert.True(AppCommands.TryParseRegexSlashSyntax("/a/b/", out rx, out _));
        Assert.Matches(rx, "a/b");
        Assert.DoesNotMatch(rx, "A/B");
        // An invalid pattern fails with an error that quotes it.
        Assert.False(AppCommands.TryParseRegexSlashSyntax("/(unclosed/", out _, out var error));
        Assert.Contains("(unclosed", error);
        // An unknown flag such as g and text without slashes are both rejected.
        Assert.False(AppCommands.TryParseRegexSlashSyntax("/x/g", out _, out _));
        Assert.False(AppCommands.TryParseRegexSlashSyntax("plain", out _, out _));
    }

    [Fact]
    public void CompressResult_GuessesTheOutputBesideTheSelection()
    {
        // A folder gets a sibling archive named after it.
        Assert.Equal(Path.Combine(_tree.Root, "data.ton"), CompressResult.GuessOutputPathForPaths([_tree.Data]));
        var gz = Path.Combine(_tree.Data, "report.tar.gz");
        File.WriteAllText(gz, "x");
        // Only the last extension is replaced: report.tar.gz becomes report.tar.ton in the same
        // folder.
        Assert.Equal(Path.Combine(_tree.Data, "report.tar.ton"), CompressResult.GuessOutputPathForPaths([gz]));
        // Several paths, one of them missing, give Archive.ton in the data folder.
        Assert.Equal(Path.Combine(_tree.Data, "Archive.ton"),
            CompressResult.GuessOutputPathForPaths([_tree.DataPath("sub/code.cs"), gz, Path.Combine(_tree.Root, "gone")]));
        // With no paths, archive.ton goes in the current directory.
        Assert.Equal(Path.Combine(Environment.CurrentDirectory, "archive.ton"), CompressResult.GuessOutputPathForPaths([]));
    }

    [Fact]
    public void CreateForShellQuickCompress_UsesTheShellProfileOrItsDefaults()
    {
        // Only empty or missing paths give no result.
        Assert.Null(CompressResult.CreateForShellQuickCompress(["", Path.Combine(_tree.Root, "gone")]));

        // The upper-cased second spelling of the data path is dropped, leaving only the original.
        var plain = CompressResult.CreateForShellQuickCompress([_tree.Data, _tree.Data.ToUpperInvariant()])!;
        Assert.Equal([_tree.Data], plain.InputPaths);
        // With no saved profile: LZMA at level 6, Balanced, one thread per processor.
        Assert.Equal((CompressionMethod.Lzma, 6, ArchiveCompressionStrategyProfile.Balanced, Environment.ProcessorCount),
            (plain.Options.Method, plain.Options.Level, plain.Options.StrategyProfile, plain.Options.Threads));

        // A saved profile overrides the defaults; level 40 comes back as 22.
        ShellProfileStore.Save(new ShellCompressProfile { Method = "store", Level = 40, Threads = 3, Solid = true, Strategy = "Fast" });
        var r = CompressResult.CreateForShellQuickCompress([_tree.DataPath("readme.txt")])!;
        // The output goes beside the single input file and takes its name.
        Assert.Equal(Path.Combine(_tree.Data, "readme.ton"), r.OutputPath);
        Assert.Equal((CompressionMethod.Store, 22, 3, true, ArchiveCompressionStrategyProfile.Fast),
            (r.Options.Method, r.Options.Level, r.Options.Threads, r.Options.Solid, r.Options.StrategyProfile));
    }

    [Fact]
    public void ShellCompressProfile_ParsesMethodAndStrategyNames()
    {
        // Strategy names ignore case and spaces; an unknown name gives Automatic.
        Assert.Equal(ArchiveCompressionStrategyProfile.MaximumRatio, ShellCompressProfile.ParseStrategyProfile(" Maximum Ratio "));
        Assert.Equal(ArchiveCompressionStrategyProfile.Automatic, ShellCompressProfile.ParseStrategyProfile("turbo"));
        // Method names accept aliases such as Zstandard and none, but a leading space is not
        // trimmed and the result falls back to Auto.
        Assert.Equal(CompressionMethod.Zstd, ShellCompressProfile.ParseMethod("Zstandard"));
        Assert.Equal(CompressionMethod.Store, ShellCompressProfile.ParseMethod("none"));
        Assert.Equal(CompressionMethod.Auto, ShellCompressProfile.ParseMethod(" zstd"));
        // Damaged profile JSON gives null instead of throwing.
        File.WriteAllText(SettingsFile("shell_quick_compress.json"), "{ broken");
        Assert.Null(ShellProfileStore.TryLoad());
    }

    [Fact]
    public void AppSettingsStore_DefaultsWhenMissingOrDamaged_AndKeepsWhatIsSaved()
    {
        var defaults = AppSettingsStore.Load();
        // Defaults when no settings file exists.
        Assert.Equal(("professional-dark", "auto", 6, 4, 120), (defaults.Theme, defaults.DefaultCompressionMethod,
            defaults.DefaultCompressionLevel, defaults.DefaultBlockSizeMb, defaults.AfterArchiveUploadTimeoutSeconds));
        Assert.True(defaults.AskBeforeReplaceArchive && defaults.DefaultRecurseFolders);

        // Damaged settings JSON falls back to the defaults.
        File.WriteAllText(SettingsFile("settings.json"), "{\"theme\": 5,");
        Assert.Equal("professional-dark", AppSettingsStore.Load().Theme);

        defaults.Theme = "graphite";
        defaults.DefaultThreads = 3;
        // Saved values come back on the next load.
        AppSettingsStore.Save(defaults);
        var loaded = AppSettingsStore.Load();
        Assert.Equal(("graphite", 3), (loaded.Theme, loaded.DefaultThreads));
    }

    [Fact]
    public void RecentArchivesStore_EmptyWhenMissingOrDamaged_NewestFirstWithoutRepeats()
    {
        // A missing file and a damaged file both give an empty list.
        Assert.Empty(RecentArchivesStore.Load());
        File.WriteAllText(SettingsFile("recent_archives.json"), "[{\"Path\":");
        Assert.Empty(RecentArchivesStore.Load());

        var a = Path.Combine(_tree.Root, "a.ton");
        var b = Path.Combine(_tree.Root, "b.ton");
        RecentArchivesStore.RecordOpened(a);
        RecentArchivesStore.RecordOpened(b);
        // Reopening a moves it to the front without adding a second entry.
        RecentArchivesStore.RecordOpened(a);
        Assert.Equal([a, b], RecentArchivesStore.Load().Select(x => x.Path));
        // Thirty more archives push the list past its cap of 20.
        for (int i = 0; i < 30; i++)
            RecentArchivesStore.RecordOpened(Path.Combine(_tree.Root, $"{i}.ton"));
        Assert.Equal(20, RecentArchivesStore.Load().Count);
    }
}
