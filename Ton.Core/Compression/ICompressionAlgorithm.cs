using Ton.Core.Format;

namespace Ton.Core.Compression;

/// <summary>A block codec: the method byte it writes, and its compress/decompress pair.</summary>
public interface ICompressionAlgorithm
{
    CompressionMethod Method { get; }

    byte[] Compress(ReadOnlySpan<byte> data, int level);

    byte[] Decompress(ReadOnlySpan<byte> compressed, int originalSize);
}
