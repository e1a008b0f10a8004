/*
 * Settings for one archive run: codec, solid and dedup modes, preprocessing layers, threading,
 * exclusions, callbacks, and tuning values for the codecs and the lexicon. The defaults give an
 * Auto, level 6, non-solid archive with one thread per processor.
 */
using Ton.Core.Format;

namespace Ton.Core.Archive;

/// <summary>Options for <see cref="TonArchiveWriter"/>.</summary>
public sealed class TonCompressOptions
{
    public CompressionMethod Method { get; set; } = CompressionMethod.Auto;
    /// <summary>
    /// Clamped to 0–255 when stored in the header.
    /// </summary>
    public int Level { get; set; } = 6;
    public string? Password { get; set; }
    public bool Solid { get; set; }
    public bool SolidContinuousStream { get; set; }
    public bool SolidUseAdaptiveAlgorithms { get; set; }
    public bool StripMetadata { get; set; }
    public bool StripTimestamps { get; set; }
    /// <summary>
    /// Content-defined chunk dedup within each file; ignored when Solid is set.
    /// </summary>
    public bool EnableDedup { get; set; }
    /// <summary>
    /// Only acts in non-solid archives.
    /// </summary>
    public bool EnableWholeFileDedup { get; set; }
    public bool TrainDictionary { get; set; }
    public bool EnableNestedDeflateRecompress { get; set; }
    public bool EnableLexiconPipeline { get; set; }
    public ArchiveCompressionStrategyProfile StrategyProfile { get; set; } = ArchiveCompressionStrategyProfile.Automatic;
    /// <summary>
    /// Number of blocks compressed at once in each batch; values below 1 act as 1.
    /// </summary>
    public int Threads { get; set; } = Environment.ProcessorCount;
    public bool Recursive { get; set; } = true;
    public bool Verbose { get; set; }
    /// <summary>
    /// Clamped to TonConstants' minimum and maximum block size.
    /// </summary>
    public int BlockSize { get; set; } = TonConstants.DefaultBlockSize;
    public bool FastEntropyPrescreen { get; set; }
    /// <summary>
    /// Sorts the planned files by extension, then by relative path.
    /// </summary>
    public bool AutoMassArchiveHeuristics { get; set; }
    /// <summary>
    /// Uses 4 MiB file buffers instead of 4 KiB.
    /// </summary>
    public bool OptimumRamMode { get; set; }
    /// <summary>
    /// Glob patterns matched against each file's name and its relative path in the archive.
    /// </summary>
    public List<string> ExcludePatterns { get; set; } = new();

    /// <summary>Largest part in bytes; 0 writes one file.</summary>
    public long SplitSize { get; set; }

    public Action<string>? Log { get; set; }
    public IProgress<ArchiveProgress>? Progress { get; set; }
    public CancellationToken CancellationToken { get; set; }

    public int BrotliWindowBits { get; set; } = 22;
    public int LzmaDictionarySize { get; set; } = 4 * 1024 * 1024;
    public int? ZstdWindowLog { get; set; }
    public int? ZstdChainLog { get; set; }
    public int? ZstdHashLog { get; set; }
    public int? ZstdTargetLength { get; set; }

    public int LexiconMinWordLength { get; set; } = 6;
    public int LexiconMinWordNetSavingsBytes { get; set; } = 16;
    public int LexiconMinPatternGainBytes { get; set; } = 64;
    public int LexiconMaxPatternRounds { get; set; } = 8;
    public int LexiconPatternTopCandidatesPerLength { get; set; } = 256;
    public long LexiconPatternMaxHashedWindowsPerLength { get; set; } = 2_000_000;
    public int LexiconPatternMaxFrequencySamples { get; set; } = 256;
    public int LexiconPatternFrequencySampleBytesPerBlob { get; set; } = 64 * 1024;
    public long LexiconPatternFrequencyTotalSampleBytes { get; set; } = 8L * 1024 * 1024;
}
