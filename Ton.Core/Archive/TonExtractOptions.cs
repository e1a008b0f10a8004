/*
 * Settings for TonArchiveReader: the password, overwrite and flat-extract switches, include and
 * exclude glob lists, and the logging, progress and cancellation hooks.
 */
namespace Ton.Core.Archive;

/// <summary>Options for <see cref="TonArchiveReader"/>.</summary>
public sealed class TonExtractOptions
{
    public string? Password { get; set; }
    public bool Overwrite { get; set; }
    public bool FlatExtract { get; set; }
    public List<string> IncludePatterns { get; set; } = new();
    public List<string> ExcludePatterns { get; set; } = new();
    public bool Verbose { get; set; }
    public bool OptimumRamMode { get; set; }
    public Action<string>? Log { get; set; }
    public CancellationToken CancellationToken { get; set; }
    public IProgress<ArchiveProgress>? Progress { get; set; }
}
