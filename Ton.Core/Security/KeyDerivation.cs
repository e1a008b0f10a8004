using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Ton.Core.Format;

namespace Ton.Core.Security;

/// <summary>
/// Key derivation functions for passphrase-based encryption.
/// </summary>
public static class KeyDerivation
{
    /// <summary>
    /// Generates a random 32-byte salt for key derivation.
    /// </summary>
    public static byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(TonConstants.SaltSize);

    /// <summary>
    /// Derives a 32-byte key from a password and salt using PBKDF2.
    /// </summary>
    /// <param name="password">Password string.</param>
    /// <param name="salt">32-byte salt.</param>
    /// <returns>32-byte derived key.</returns>
    public static byte[] DeriveKey(string password, byte[] salt)
    {
        // The iteration count and hash are part of the format: changing either derives a different
        // key from the same password and salt, so existing archives no longer open.
        using var pbkdf2 = new Rfc2898DeriveBytes(
            password, salt,
            iterations: TonConstants.Pbkdf2Iterations,
            hashAlgorithm: HashAlgorithmName.SHA512);

        // 32 bytes matches the AES-256 key length that TonEncryption requires.
        return pbkdf2.GetBytes(TonConstants.DerivedKeySize);
    }
}
