using System;
using System.IO;
using System.Security.Cryptography;

namespace Ton.Core.Integrity;

/// <summary>
/// Provides hash computation and verification using SHA-256.
/// </summary>
public static class HashEngine
{
    /// <summary>
    /// Computes the SHA-256 hash of the given data.
    /// </summary>
    public static byte[] Hash(ReadOnlySpan<byte> data) =>
        SHA256.HashData(data);

    /// <summary>
    /// Computes the SHA-256 hash of the given stream.
    /// </summary>
    public static byte[] Hash(Stream stream)
    {
        // Hashes from the start of the stream whatever its current position, so the stream must be
        // seekable.
        stream.Position = 0;
        return SHA256.HashData(stream);
    }

    /// <summary>
    /// Verifies data against an expected SHA-256 hash using constant-time comparison.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> expectedHash)
    {
        var computed = SHA256.HashData(data);
        // The comparison takes the same time whether or not the bytes match; a hash of the wrong
        // length simply fails to match.
        return CryptographicOperations.FixedTimeEquals(computed, expectedHash);
    }

    /// <summary>
    /// Creates an incremental hasher for streaming data.
    /// </summary>
    public static IncrementalHasher CreateIncremental() => new();
}

/// <summary>
/// Incremental SHA-256 hasher for streaming/block-by-block hashing.
/// </summary>
public sealed class IncrementalHasher : IDisposable
{
    private readonly IncrementalHash _hash =
        IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public void Append(ReadOnlySpan<byte> data) => _hash.AppendData(data);

    /// <summary>
    /// Resets the state, so the same instance can hash a new sequence afterwards.
    /// </summary>
    public byte[] Finalize() => _hash.GetHashAndReset();

    public void Dispose() => _hash.Dispose();
}
