using System.Buffers.Binary;

namespace Ton.Core.Preprocessing;

/// <summary>
/// Applies type-specific preprocessing transforms to improve compression ratios.
/// Transforms align bytes with their semantic range (8-bit not 16-bit), encode
/// repeating patterns as runs, and apply prediction where adjacent values correlate.
/// </summary>
public static class PreprocessPipeline
{
    /// <summary>
    /// Bitmask for stages actually applied. Stored as byte [0].
    /// </summary>
    [Flags]
    internal enum TransformFlags : byte
    {
        None = 0,
        Delta = 1 << 0,
        ByteGroup = 1 << 1,
        RunLength = 1 << 2,

        /// <summary>Per-row delta for uncompressed 24/32-bit BMP (bottom-up rows).</summary>
        BmpRowDelta = 1 << 3,

        /// <summary>Signed 16-bit PCM sample delta for PCM WAV.</summary>
        WavPcmDelta = 1 << 4,

        /// <summary>
        /// Split a UTF-16 byte stream into two planes (low bytes and high bytes).
        /// </summary>
        Utf16PlaneSplit = 1 << 5
    }

    /// <summary>Write raw data without any transforms (used when data is too small to benefit).</summary>
    public static byte[] Passthrough(ReadOnlySpan<byte> data)
    {
        // The header is the single flags byte. A zero flags byte makes Reverse copy the rest back
        // unchanged.
        var result = new byte[1 + data.Length];
        result[0] = 0; // no transforms
        data.CopyTo(result.AsSpan(1));
        return result;
    }

    public static byte[] Apply(ReadOnlySpan<byte> data, DetectedFileType fileType)
    {
        return Apply(data, fileType, filePath: null);
    }

    public static byte[] Apply(ReadOnlySpan<byte> data, DetectedFileType fileType, string? filePath)
    {
        // Inputs under 64 bytes skip every transform and cost one extra byte.
        if (data.Length < 64)
            return Passthrough(data);

        var flags = TransformFlags.None;
        byte byteGroupStride = 0;
        byte utf16Meta = 0;

        // Work on mutable array for in-place transforms
        byte[] current = data.ToArray();
        // Without a path neither extension check matches, so the BMP and WAV filters are skipped
        // and only the UTF-16 split can run before stage 1.
        string path = filePath ?? "";

        // Stage 0: Spatial / layout filters (extension-routed)
        if (fileType == DetectedFileType.Image && path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
        {
            var delta = BmpRowDeltaFilter.TryTransform(current);
            if (delta is not null)
            {
                current = delta;
                flags |= TransformFlags.BmpRowDelta;
            }
        }
        else if (fileType == DetectedFileType.Audio && path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            var delta = WavPcmDeltaFilter.TryTransform(current);
            if (delta is not null)
            {
                current = delta;
                flags |= TransformFlags.WavPcmDelta;
            }
        }

        // The UTF-16 split is tried only when no spatial filter ran, so at most one pre-stage
        // filter is ever recorded.
        if ((flags & (TransformFlags.BmpRowDelta | TransformFlags.WavPcmDelta)) == 0 &&
            Utf16PlaneSplitFilter.TrySplit(current, out var plane, out utf16Meta))
        {
            current = plane;
            flags |= TransformFlags.Utf16PlaneSplit;
        }

        // Stage 1: Byte-group reorder FIRST for binary & executable (captures 4-byte integer patterns)
        // This groups all 1st bytes, then all 2nd bytes, etc. Stride 4 handles 32-bit packed data.
        if (fileType is DetectedFileType.Binary or DetectedFileType.Executable)
        {
            // Byte grouping runs before delta, and Reverse relies on that order when it decodes
            // delta before ungrouping.
            current = ByteGroupReorder.Reorder(current, stride: 4);
            flags |= TransformFlags.ByteGroup;
            byteGroupStride = 4;

            // Stage 2: Delta encode on grouped data — now sequential same-type bytes are delta-encoded
            current = DeltaEncoder.Encode(current);
            flags |= TransformFlags.Delta;
        }

        if (fileType is DetectedFileType.Text or DetectedFileType.Document)
        {
            // Delta helps when consecutive codepoints correlate (e.g. repetitive letters, UTF-16).
            // Keep it only if it lowers entropy by at least 5%.
            var deltaAttempt = DeltaEncoder.Encode(current);
            double beforeGrouped = EntropyAnalyzer.Measure(current);
            double afterDelta = EntropyAnalyzer.Measure(deltaAttempt);
            // Delta is kept only for an entropy drop of at least 5%. For example, 5.0 bits per
            // byte must fall below 4.75.
            if (afterDelta < beforeGrouped * 0.95)
            {
                current = deltaAttempt;
                flags |= TransformFlags.Delta;
            }
        }

        // Stage 3: Run-length encode repeated sequences
        var runLengthTry = RunLengthEncoder.Encode(current);
        // Run-length encoding is kept only when it saves more than 5%: 1000 bytes must encode to
        // 949 or fewer.
        if (runLengthTry.Length < current.Length * 0.95)
        {
            current = runLengthTry;
            flags |= TransformFlags.RunLength;
        }

        // Write result: flags byte + transformed data
        using var ms = new MemoryStream();
        // Header order is flags, then UTF-16 meta (if split), then stride (if byte-grouped), then
        // payload. Reverse reads the extra bytes in exactly this order.
        ms.WriteByte((byte)flags);
        if (flags.HasFlag(TransformFlags.Utf16PlaneSplit))
            ms.WriteByte(utf16Meta);
        if (flags.HasFlag(TransformFlags.ByteGroup))
            ms.WriteByte(byteGroupStride);
        ms.Write(current);
        return ms.ToArray();
    }

    public static byte[] Reverse(ReadOnlySpan<byte> preprocessed)
    {
        if (preprocessed.Length < 1)
            return [];

        var flags = (TransformFlags)preprocessed[0];
        int pos = 1;
        byte stride = 0;
        byte utf16Meta = 0;

        if (flags.HasFlag(TransformFlags.Utf16PlaneSplit))
        {
            // A header that ends before its flagged extra byte yields an empty result rather than
            // an exception.
            if (pos >= preprocessed.Length)
                return [];
            utf16Meta = preprocessed[pos++];
        }

        if (flags.HasFlag(TransformFlags.ByteGroup))
        {
            if (pos >= preprocessed.Length) return [];
            stride = preprocessed[pos++];
        }

        var current = preprocessed[pos..].ToArray();

        // Stages are undone in the reverse of the order Apply ran them: run-length, delta, byte
        // group, UTF-16 merge, then the spatial filters.
        if (flags.HasFlag(TransformFlags.RunLength))
            current = RunLengthEncoder.Decode(current);

        if (flags.HasFlag(TransformFlags.Delta))
            current = DeltaEncoder.Decode(current);

        if (flags.HasFlag(TransformFlags.ByteGroup))
            current = ByteGroupReorder.Unreorder(current, stride);

        if (flags.HasFlag(TransformFlags.Utf16PlaneSplit))
        {
            // Meta bit 0 means little-endian and bit 1 means the four-byte FF FE 00 00 prefix,
            // matching what TrySplit sets.
            var le = (utf16Meta & 1) != 0;
            var utf32Bom = (utf16Meta & 2) != 0;
            current = Utf16PlaneSplitFilter.Merge(current, le, utf32Bom);
        }

        if (flags.HasFlag(TransformFlags.WavPcmDelta))
            WavPcmDeltaFilter.Reverse(current);

        if (flags.HasFlag(TransformFlags.BmpRowDelta))
            BmpRowDeltaFilter.Reverse(current);

        return current;
    }
}
