/*
 * Builds one file's preprocessed block. It picks, by extension and a sampled entropy check,
 * between the preprocessing pipeline, its passthrough, or a raw copy tagged with a strategy byte.
 */
using System;
using Ton.Core.Archive;

namespace Ton.Core.Preprocessing;

public static class CompressPreprocess
{
    public static byte[] PrepareBlock(
        ReadOnlySpan<byte> data,
        string filePath,
        TonCompressOptions options)
    {
        var fileType = FileTypeDetector.Detect(filePath);
        var alreadyComp = FileTypeDetector.IsAlreadyCompressed(filePath);

        if (!alreadyComp && options.FastEntropyPrescreen && data.Length >= 512)
        {
            var probeLen = Math.Min(65536, data.Length);
            // Only the first 64 KiB are measured; at 7.88 bits per byte or more, the pipeline's
            // filters are skipped.
            if (EntropyAnalyzer.IsIncompressible(data[..probeLen], 7.88))
                return PreprocessPipeline.Passthrough(data);
            return PreprocessPipeline.Apply(data, fileType, filePath);
        }

        if (!alreadyComp)
            return PreprocessPipeline.Apply(data, fileType, filePath);

        // The layout is one PreprocessStrategy.None byte followed by the data, so n input bytes
        // become n + 1.
        var result = new byte[1 + data.Length];
        result[0] = (byte)PreprocessStrategy.None;
        data.CopyTo(result.AsSpan(1));
        return result;
    }

    public static bool IsAlreadyCompressedPath(string filePath)
        => FileTypeDetector.IsAlreadyCompressed(filePath);

    public static bool IsIncompressiblePayload(byte[] processed, bool alreadyCompressed)
        => !alreadyCompressed && EntropyAnalyzer.IsIncompressible(processed, 7.50);
}
