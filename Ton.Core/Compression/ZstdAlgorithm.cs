using ZstdSharp;
using ZstdSharp.Unsafe;
using Ton.Core.Format;

namespace Ton.Core.Compression;

/// <summary>
/// Zstandard at levels 1–22, with an optional dictionary, long-distance matching and advanced parameters.
/// </summary>
/// <remarks>
/// <para><b>Long-distance matching (LDM):</b>
/// <see cref="EnableLongDistanceMatching"/> turns on <c>ZSTD_c_enableLongDistanceMatching</c> and grows the window (default log 27).</para>
/// <para><b>Decompression memory:</b> decompressors load the same dictionary and use a bounded <c>ZSTD_d_windowLogMax</c>
/// (<see cref="GetDecompressorWindowLogMax"/>).</para>
/// </remarks>
public sealed class ZstdAlgorithm : ICompressionAlgorithm
{
    /// <summary>
    /// Null until SetDictionary is called; an empty array counts as no dictionary for both compress
    /// and decompress.
    /// </summary>
    private byte[]? _dictionary;
    private bool _enableLdm;
    private int? _windowLog;
    private int? _chainLog;
    private int? _hashLog;
    private int? _targetLength;
    /// <summary>
    /// Zero means unset, so GetDecompressorWindowLogMax falls back to the window implied by the
    /// encoder settings.
    /// </summary>
    private int _decodeWindowLogMax;

    public CompressionMethod Method => CompressionMethod.Zstd;

    public void SetDictionary(byte[] dict) => _dictionary = dict;

    /// <summary>Bound decompressor window (log2).</summary>
    public void SetDecodeWindowLogMax(int log) => _decodeWindowLogMax = Math.Clamp(log, 10, 31);

    /// <summary>
    /// Enables <c>ZSTD_c_enableLongDistanceMatching</c> and sets window log to 27 when not overridden by
    /// <see cref="SetAdvancedParameters"/>.
    /// </summary>
    public void EnableLongDistanceMatching() => _enableLdm = true;

    /// <summary>
    /// Optional explicit window / chain / hash / target length params (null = leave encoder defaults / LDM-driven window).
    /// </summary>
    public void SetAdvancedParameters(int? windowLog, int? chainLog, int? hashLog, int? targetLength)
    {
        _windowLog = windowLog;
        _chainLog = chainLog;
        _hashLog = hashLog;
        _targetLength = targetLength;
    }

    /// <summary>
    /// Must be at least the window log the data was compressed with or decoding fails; an explicit
    /// bound wins, otherwise an explicit window, else 27 with LDM, else 22, capped at 30.
    /// </summary>
    public int GetDecompressorWindowLogMax()
    {
        if (_decodeWindowLogMax > 0)
            return _decodeWindowLogMax;
        var w = _windowLog ?? (_enableLdm ? 27 : 22);
        return Math.Clamp(w, 10, 30);
    }

    public byte[] Compress(ReadOnlySpan<byte> data, int level)
    {
        using var compressor = new Compressor(Math.Clamp(level, 1, 22));
        // Zero means leave the level's own window; with LDM and no override this sets 27, matching
        // what the decoder bound assumes.
        var w = _windowLog ?? (_enableLdm ? 27 : 0);

        if (w > 0)
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_windowLog, w);

        if (_enableLdm)
        {
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_enableLongDistanceMatching, 1);
            if (_windowLog == null)
                compressor.SetParameter(ZSTD_cParameter.ZSTD_c_windowLog, 27);
        }

        if (_chainLog is { } c)
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_chainLog, Math.Clamp(c, 8, 30));
        if (_hashLog is { } h)
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_hashLog, Math.Clamp(h, 8, 30));
        if (_targetLength is { } t)
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_targetLength, Math.Clamp(t, 0, 128));

        if (_dictionary is { Length: > 0 })
            compressor.LoadDictionary(_dictionary);

        // Frames written here must be decoded with the same dictionary and LDM/window settings, or
        // the decoder window bound may be too small.
        return compressor.Wrap(data).ToArray();
    }

    public byte[] Decompress(ReadOnlySpan<byte> compressed, int originalSize)
    {
        using var decompressor = new Decompressor();
        decompressor.SetParameter(ZSTD_dParameter.ZSTD_d_windowLogMax, GetDecompressorWindowLogMax());
        if (_dictionary is { Length: > 0 })
            decompressor.LoadDictionary(_dictionary);

        // originalSize is handed to Unwrap as the expected output size.
        return decompressor.Unwrap(compressed, originalSize).ToArray();
    }
}
