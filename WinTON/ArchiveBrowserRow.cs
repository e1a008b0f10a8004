/*
 * Holds one row of an archive listing as init-only data; the five required strings must be given
 * in every object initializer, while the rest have defaults.
 */
using Ton.Core.Format;

namespace WinTON;

public sealed class ArchiveBrowserRow
{
    public bool IsFolder { get; init; }
    public bool IsKeyFile { get; init; }
    public required string DisplayName { get; init; }
    public string PathPrefix { get; init; } = "";
    public TonFileEntry? Entry { get; init; }
    public long UncompressedBytes { get; init; }
    public required string SizeDisplay { get; init; }
    public required string ModifiedDisplay { get; init; }
    public required string BlocksDisplay { get; init; }
    public required string HashShort { get; init; }
}
