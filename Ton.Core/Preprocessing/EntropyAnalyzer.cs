/*
 * Estimates Shannon entropy in bits per byte (0 to 8) from a byte histogram, sampling large
 * inputs. From that figure it derives an incompressibility test and a 0-to-1 compressibility
 * score.
 */
using System;

namespace Ton.Core.Preprocessing;

public static class EntropyAnalyzer
{
    public static double Measure(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return 0.0;

        Span<int> freq = stackalloc int[256];
        freq.Clear();

        int sampleVisits;
        int stride;
        if (data.Length <= 65536)
        {
            sampleVisits = data.Length;
            stride = 1;
        }
        else
        {
            sampleVisits = 65536;
            // Example: 200,000 bytes give stride 3, so the loop counts 65,536 bytes at indices 0,
            // 3, ..., 196,605 and stops on the visit cap.
            stride = data.Length / sampleVisits;
        }

        var visits = 0;
        for (var i = 0; i < data.Length && visits < sampleVisits; i += stride)
        {
            freq[data[i]]++;
            visits++;
        }

        double H = 0.0;
        var inv = 1.0 / visits;
        for (var i = 0; i < 256; i++)
        {
            if (freq[i] != 0)
            {
                var p = freq[i] * inv;
                H -= p * Math.Log2(p);
            }
        }

        return H;
    }

    public static bool IsIncompressible(ReadOnlySpan<byte> data, double threshold = 7.5)
        => Measure(data) >= threshold;

    /// <summary>
    /// Estimated compressibility: 1.0 = fully compressible, 0.0 = random.
    /// </summary>
    public static double EstimatedCompressibility(ReadOnlySpan<byte> data)
    {
        var entropy = Measure(data);
        // Entropy 6 gives 1 - 6/8 = 0.25; an empty input measures 0 and so scores 1.
        return Math.Max(0.0, 1.0 - entropy / 8.0);
    }
}
