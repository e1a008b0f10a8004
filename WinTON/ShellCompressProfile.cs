/*
 * Holds the quick-compress settings as plain strings and flags that serialize to JSON. The two
 * static parsers turn the free-text Method and Strategy values into library enums when they are
 * read. Null or unrecognized text never fails and maps to the automatic choice.
 */
using System.Text.Json.Serialization;
using Ton.Core.Archive;
using Ton.Core.Format;

namespace WinTON;

/// <summary>Quick-compress settings stored in <c>shell_quick_compress.json</c>.</summary>
public sealed class ShellCompressProfile
{
    public string Method { get; set; } = "auto";
    public int Level { get; set; } = 6;
    /// <summary>
    /// Left at 0 when absent. The editor window also clamps negative input to 0.
    /// </summary>
    public int Threads { get; set; }
    public bool Recursive { get; set; } = true;
    public bool Solid { get; set; }
    public bool StripMetadata { get; set; }
    public bool StripTimestamps { get; set; }
    public bool EnableDedup { get; set; }
    public bool TrainDictionary { get; set; }
    public bool EnableNestedDeflateRecompress { get; set; }
    public string Strategy { get; set; } = "maximum ratio";

    /// <summary>
    /// Worked out again on each read and kept out of the JSON, so only the text form is stored.
    /// </summary>
    [JsonIgnore]
    public CompressionMethod MethodEnum => ParseMethod(Method);
    [JsonIgnore]
    public ArchiveCompressionStrategyProfile StrategyProfileEnum => ParseStrategyProfile(Strategy);

    public static ShellCompressProfile CreateDefault() => new();

    public static ArchiveCompressionStrategyProfile ParseStrategyProfile(string? strategy)
    {
        // Spaces are removed before matching, so the default "maximum ratio" becomes
        // "maximumratio" and selects MaximumRatio. A null strategy becomes "automatic".
        var normalized = (strategy ?? "automatic").Trim().ToLowerInvariant().Replace(" ", "");
        return normalized switch
        {
            "fast" => ArchiveCompressionStrategyProfile.Fast,
            "balanced" => ArchiveCompressionStrategyProfile.Balanced,
            "maximumratio" or "max" or "maximum" => ArchiveCompressionStrategyProfile.MaximumRatio,
            _ => ArchiveCompressionStrategyProfile.Automatic,
        };
    }

    /// <summary>
    /// Unlike the strategy parser, this one does not trim or remove spaces. For example, " zstd"
    /// matches no case and falls through to Auto.
    /// </summary>
    public static CompressionMethod ParseMethod(string? method) => (method ?? "auto").ToLowerInvariant() switch
    {
        "auto" => CompressionMethod.Auto,
        "zstd" or "zstandard" => CompressionMethod.Zstd,
        "brotli" => CompressionMethod.Brotli,
        "lzma" => CompressionMethod.Lzma,
        "ppmd" => CompressionMethod.Ppmd,
        "none" or "store" => CompressionMethod.Store,
        _ => CompressionMethod.Auto,
    };
}
