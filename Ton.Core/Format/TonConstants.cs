namespace Ton.Core.Format;

/// <summary>
/// Central constants and magic values for the TON archive format.
/// </summary>
public static class TonConstants
{
    /// <summary>Magic bytes identifying a TON archive: 'TON\x01'.</summary>
    public static readonly byte[] Magic = "TON\u0001"u8.ToArray();

    /// <summary>Current format version.</summary>
    public const ushort FormatVersion = 1;

    /// <summary>Maximum supported format version for reading.</summary>
    public const ushort MaxSupportedFormatVersion = 2;

    /// <summary>Header size in bytes (fixed portion).</summary>
    public const int HeaderSize = 64;

    /// <summary>Encryption header extension size (if encrypted flag set).</summary>
    public const int EncryptionHeaderSize = 60; // salt(32) + nonce(12) + authTag(16)

    /// <summary>Default block size for compression (4 MB).</summary>
    public const int DefaultBlockSize = 4 * 1024 * 1024;

    /// <summary>Minimum block size (64 KB).</summary>
    public const int MinBlockSize = 64 * 1024;

    /// <summary>Maximum block size (64 MB).</summary>
    public const int MaxBlockSize = 64 * 1024 * 1024;

    /// <summary>SHA-256 hash size in bytes.</summary>
    public const int HashSize = 32;

    /// <summary>Salt size for key derivation.</summary>
    public const int SaltSize = 32;

    /// <summary>Nonce size for AES-GCM.</summary>
    public const int NonceSize = 12;

    /// <summary>Auth tag size for AES-GCM.</summary>
    public const int AuthTagSize = 16;

    /// <summary>PBKDF2 iterations (OWASP recommended).</summary>
    public const int Pbkdf2Iterations = 600_000;

    /// <summary>AES-256 key size in bytes.</summary>
    public const int DerivedKeySize = 32;

    /// <summary>TON file extension.</summary>
    public const string FileExtension = ".ton";

    /// <summary>Split file extension pattern.</summary>
    public const string SplitExtension = ".ton.{0:D3}";
}
