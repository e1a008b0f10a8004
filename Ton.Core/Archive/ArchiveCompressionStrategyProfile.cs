namespace Ton.Core.Archive;

/// <summary>Tuning preset applied by <see cref="CompressionProfileAnalyzer"/>.</summary>
public enum ArchiveCompressionStrategyProfile
{
    Automatic,
    Fast,
    Balanced,
    MaximumRatio
}
