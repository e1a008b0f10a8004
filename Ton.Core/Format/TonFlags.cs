/*
 * Bit flags for the archive header; each value is a distinct bit, so the writer can combine any of
 * them.
 */
namespace Ton.Core.Format;

/// <summary>Header flags (uint32 at offset 0x06).</summary>
[Flags]
public enum TonFlags : uint
{
    None = 0,
    Encrypted = 1 << 0,
    Solid = 1 << 1,
    DedupEnabled = 1 << 2,
    DictionaryEmbeded = 1 << 3,
    SolidContinuousStream = 1 << 4,
    LexiconLayer = 1 << 5,
    MetadataStripped = 1 << 6
}
