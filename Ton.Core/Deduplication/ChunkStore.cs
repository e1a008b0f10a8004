using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Ton.Core.Deduplication;

/// <summary>
/// Reference to a previously stored chunk in the archive.
/// </summary>
public sealed class ChunkRef
{
    public byte[] Hash { get; set; } = System.Array.Empty<byte>();

    /// <summary>Offset in the archive where this chunk's compressed data is stored.</summary>
    public long ArchiveOffset { get; set; }

    /// <summary>Compressed size of the stored chunk.</summary>
    public int CompressedSize { get; set; }

    /// <summary>Original uncompressed size.</summary>
    public int OriginalSize { get; set; }
}

/// <summary>
/// In-memory deduplication store that tracks chunk hashes and their archive locations.
/// </summary>
public sealed class ChunkStore
{
    /// <summary>
    /// Keyed by the hex string of the hash, so byte arrays with the same content match each other.
    /// </summary>
    private readonly Dictionary<string, ChunkRef> _index = new();

    /// <summary>
    /// Attempts to find a previously stored chunk with the same hash.
    /// </summary>
    public bool TryGetDuplicate(byte[] chunkHash, out ChunkRef existingRef)
    {
        var key = Convert.ToHexString(chunkHash);
        return _index.TryGetValue(key, out existingRef!);
    }

    /// <summary>
    /// Registers a chunk as stored in the archive.
    /// </summary>
    public void Register(byte[] chunkHash, long archiveOffset, int compressedSize, int originalSize)
    {
        var key = Convert.ToHexString(chunkHash);
        // Registering the same hash again replaces the earlier location.
        _index[key] = new ChunkRef
        {
            Hash = chunkHash,
            ArchiveOffset = archiveOffset,
            CompressedSize = compressedSize,
            OriginalSize = originalSize
        };
    }

    /// <summary>
    /// Number of unique chunks stored.
    /// </summary>
    public int UniqueChunkCount => _index.Count;

    /// <summary>
    /// Computes the SHA-256 hash of a data chunk.
    /// </summary>
    public static byte[] HashChunk(ReadOnlySpan<byte> data) => SHA256.HashData(data);
}
