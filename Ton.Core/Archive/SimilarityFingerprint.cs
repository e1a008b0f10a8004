using Ton.Core.Preprocessing;

namespace Ton.Core.Archive;

/// <summary>Cheap content fingerprints used to plan a compress run.</summary>
public static class SimilarityFingerprint
{
    /// <summary>Shannon entropy (bits per byte) of the file's first <paramref name="sampleBytes"/> bytes; 0 when unreadable or empty.</summary>
    public static double PrefixEntropy(string path, int sampleBytes)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var buffer = new byte[(int)Math.Min(sampleBytes, fs.Length)];
            int read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return EntropyAnalyzer.Measure(buffer.AsSpan(0, read));
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
