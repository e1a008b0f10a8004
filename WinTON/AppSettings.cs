/*
 * Holds the user's preferences as plain mutable properties, with defaults given by the
 * initializers. AppSettingsStore writes the whole object to settings.json with System.Text.Json
 * and reads it back. Deserialization builds a new instance first, so a property missing from the
 * file keeps its initializer value. An absent or unreadable file gives an instance with every
 * default.
 */
namespace WinTON;

/// <summary>User settings, edited in <see cref="SettingsWindow"/> and kept by <see cref="AppSettingsStore"/>.</summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "professional-dark";
    public string DefaultCompressionMethod { get; set; } = "auto";
    public int DefaultCompressionLevel { get; set; } = 6;
    public string DefaultCompressionStrategy { get; set; } = "automatic";
    /// <summary>
    /// Without an initializer, this and the other int and bool properties start at 0 or false, and
    /// the nullable strings start as null.
    /// </summary>
    public int DefaultThreads { get; set; }
    public int DefaultBlockSizeMb { get; set; } = 4;
    public bool DefaultRecurseFolders { get; set; } = true;
    public bool DefaultSolidArchive { get; set; }
    public bool DefaultEnableDedup { get; set; }
    public bool DefaultTrainDictionary { get; set; }
    public bool DefaultEnableNestedDeflateRecompress { get; set; }
    public string? DefaultExcludePatterns { get; set; }
    public string? DefaultSplitSizeText { get; set; }
    public string DefaultArchivePasswordPolicy { get; set; } = "none";
    public bool DefaultOpenArchiveWhenDone { get; set; } = true;
    public bool DefaultOpenExplorerWhenDone { get; set; }
    public bool DefaultTestAfterCreate { get; set; }
    public bool DefaultDeleteAfterCreate { get; set; }
    public bool DefaultUseOptimumRamForCompress { get; set; }
    public string DefaultExtractOverwriteBehavior { get; set; } = "ask";
    public bool DefaultOverwriteOnExtract { get; set; }
    public bool DefaultFlatExtract { get; set; }
    public bool DefaultUseOptimumRamForExtract { get; set; }
    public bool AutoTestArchiveOnExtract { get; set; }
    public bool AskBeforeReplaceArchive { get; set; } = true;
    public bool StartWithLogVisible { get; set; }
    public bool OpenLastArchiveOnStartup { get; set; }
    public int PreviewMaxEntrySizeMb { get; set; } = 64;
    /// <summary>
    /// These nullable strings have no default. They are written into settings.json along with
    /// everything else, the upload key included.
    /// </summary>
    public string? AfterArchiveEmailTo { get; set; }
    public string? AfterArchiveUploadTarget { get; set; }
    public string? AfterArchiveUploadApiKey { get; set; }
    public int AfterArchiveUploadTimeoutSeconds { get; set; } = 120;
    public int AfterArchiveUploadRetryCount { get; set; } = 1;
    public int AfterArchiveUploadRetryDelaySeconds { get; set; } = 2;
    public string? AfterArchiveUploadCustomHeaders { get; set; }
}
