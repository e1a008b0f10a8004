using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using Ton.Core.Format;

namespace Ton.Core.Security;

/// <summary>
/// AES-256-GCM encryption/decryption helpers for .ton archives.
/// All operations are performed in-memory.
/// </summary>
public sealed class TonEncryption
{
    private readonly byte[] _key;
    private const int TagSize = TonConstants.AuthTagSize;
    private const int NonceSize = TonConstants.NonceSize;

    /// <summary>
    /// Creates encryption from a raw 32-byte key.
    /// </summary>
    /// <param name="key">32-byte AES-256 key.</param>
    public TonEncryption(byte[] key)
    {
        // A wrong length fails here rather than inside AesGcm on the first call.
        if (key.Length != TonConstants.DerivedKeySize) throw new ArgumentException("Key must be 32 bytes.");
        // The array is kept by reference, so later changes by the caller change the key used.
        _key = key;
    }

    /// <summary>
    /// Creates encryption from a password (derives key internally).
    /// </summary>
    public static TonEncryption FromPassword(string password, byte[] salt)
    {
        return new TonEncryption(KeyDerivation.DeriveKey(password, salt));
    }

    /// <summary>
    /// Encrypts data with AES-256-GCM. Returns encrypted bytes with prepended nonce + appended tag.
    /// </summary>
    /// <param name="plaintext">Data to encrypt.</param>
    /// <returns>nonce(12) + ciphertext + tag(16).</returns>
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        // A fresh random nonce on every call is required: GCM reuse of a nonce under one key
        // exposes plaintext and the authentication key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        // The tag size given here must match the one used in Decrypt, or every tag check fails.
        using var aesGcm = new AesGcm(_key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // Layout is nonce(12) + ciphertext + tag(16); 100 bytes of plaintext produce 128 bytes.
        var result = new byte[NonceSize + ciphertext.Length + TagSize];
        nonce.CopyTo(new Span<byte>(result, 0, NonceSize));
        ciphertext.CopyTo(new Span<byte>(result, NonceSize, ciphertext.Length));
        tag.CopyTo(new Span<byte>(result, NonceSize + ciphertext.Length, TagSize));
        return result;
    }

    /// <summary>
    /// Decrypts data encrypted by <see cref="Encrypt"/>.
    /// </summary>
    /// <param name="encryptedData">nonce + ciphertext + tag.</param>
    /// <returns>Decrypted plaintext.</returns>
    /// <exception cref="InvalidDataException">Thrown if the data is too short to hold nonce and tag.</exception>
    /// <exception cref="AuthenticationTagMismatchException">Thrown if GCM tag mismatch (wrong key or tampered data).</exception>
    public byte[] Decrypt(ReadOnlySpan<byte> encryptedData)
    {
        // 28 bytes is the smallest valid input, which decrypts to an empty plaintext.
        if (encryptedData.Length < NonceSize + TagSize)
            throw new InvalidDataException("Encrypted data is too short.");

        var nonce = encryptedData[..NonceSize];
        var tag = encryptedData[^TagSize..];
        var ciphertext = encryptedData[NonceSize..^TagSize];
        var plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(_key, TagSize);
        // Throws on a tag mismatch, so no unauthenticated plaintext is returned.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    /// <summary>
    /// Encrypts a known plaintext to create a verification tag for password checking.
    /// </summary>
    /// <returns>Tuple of (nonce, tag) that can be stored in the header.</returns>
    public (byte[] nonce, byte[] tag) CreateVerificationTag()
    {
        // This string must match the one in VerifyPassword byte for byte, or no password ever
        // verifies.
        const string verificationPlaintext = "TON_KEY_VERIFY";
        var plaintextBytes = System.Text.Encoding.UTF8.GetBytes(verificationPlaintext);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintextBytes.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(_key, TagSize);
        aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag);
        // The ciphertext is discarded; only the nonce and tag are needed to re-check the key.
        return (nonce, tag);
    }

    /// <summary>
    /// Verifies password by recomputing the verification tag.
    /// </summary>
    /// <param name="nonce">12-byte nonce from header.</param>
    /// <param name="tag">16-byte verification tag from header.</param>
    /// <returns>True if password is correct, false if wrong.</returns>
    public bool VerifyPassword(byte[] nonce, byte[] tag)
    {
        try
        {
            const string verificationPlaintext = "TON_KEY_VERIFY";
            var plaintextBytes = System.Text.Encoding.UTF8.GetBytes(verificationPlaintext);
            var ciphertext = new byte[plaintextBytes.Length];
            var computedTag = new byte[TagSize];

            using var aesGcm = new AesGcm(_key, TagSize);
            // Encrypting again with the stored nonce reproduces the tag only when the key is the
            // same.
            aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, computedTag);
            // A constant-time compare avoids leaking how many tag bytes matched.
            return CryptographicOperations.FixedTimeEquals(computedTag, tag);
        }
        catch
        {
            // A nonce of the wrong size makes AesGcm throw; that case is reported as a wrong
            // password, not as an error.
            return false;
        }
    }
}
