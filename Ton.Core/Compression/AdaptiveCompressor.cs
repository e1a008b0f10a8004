using System;
using System.Collections.Concurrent;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Ton.Core.Format;
using Ton.Core.Preprocessing;

namespace Ton.Core.Compression;

/// <summary>
/// Adaptive compressor that selects the best compression strategy per block.
/// Evaluates each configured algorithm, choosing the smallest output.
/// </summary>
public sealed class AdaptiveCompressor
{
    private readonly List<ICompressionAlgorithm> _algorithms;


    /// <summary>
    /// The list is copied at construction; an empty set throws.
    /// </summary>
    public AdaptiveCompressor(IEnumerable<ICompressionAlgorithm> algorithms)
    {
        _algorithms = algorithms.ToList();
        if (_algorithms.Count == 0)
            throw new ArgumentException("At least one algorithm must be provided.");
    }

    /// <summary>
    /// Compresses a block using the algorithm that yields the smallest output.
    /// </summary>
    /// <returns>Tuple of (compressed data, algorithm used).</returns>
    public (byte[] Data, CompressionMethod Method) CompressBlock(
        ReadOnlySpan<byte> data, int level)
    {
        var candidates = new List<(byte[] Compressed, CompressionMethod Method)>();

        // Each algorithm compresses the whole block, so the cost grows with the number of
        // algorithms.
        foreach (var algo in _algorithms)
        {
            try
            {
                var result = algo.Compress(data, level);
                candidates.Add((result, algo.Method));
            }
            catch
            {
                // Skip algorithm on failure (e.g., unsupported on this platform)
            }
        }

        if (candidates.Count == 0)
            return (data.ToArray(), CompressionMethod.Store);

        var best = candidates.OrderBy(c => c.Compressed.Length).First();
        // Output that is no smaller than the input is stored raw; a tie in size also picks Store.
        if (best.Compressed.Length >= data.Length)
            return (data.ToArray(), CompressionMethod.Store);
        return (best.Compressed, best.Method);
    }

    /// <summary>
    /// Creates an algorithm instance for the given method.
    /// </summary>
    public static ICompressionAlgorithm CreateAlgorithm(CompressionMethod method) => method switch
    {
        CompressionMethod.Zstd => new ZstdAlgorithm(),
        CompressionMethod.Brotli => new BrotliAlgorithm(),
        CompressionMethod.Lzma => new LzmaAlgorithm(),
        CompressionMethod.Ppmd => new PpmdAlgorithm(),
        _ => throw new NotSupportedException($"Algorithm {method} is not supported.")
    };
}
