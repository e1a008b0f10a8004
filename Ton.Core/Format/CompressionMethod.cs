namespace Ton.Core.Format;

/// <summary>Codec of an archive (header) or of one block record. Auto appears only in the header.</summary>
public enum CompressionMethod : byte
{
    Auto = 0,
    Store = 1,
    Zstd = 2,
    Brotli = 3,
    Lzma = 4,
    Ppmd = 5
}
