using System.Security.Cryptography;
using System.Text;

namespace EvlaVio.Core.Crypto;

/// <summary>
/// AES-256-GCM for small blobs (the wrapped MEK, the vault index). Blob layout:
/// [nonce 12][ciphertext][tag 16]. The AAD string binds a blob to its purpose.
/// </summary>
public static class VaultCrypto
{
    public const int NonceSize = 12;
    public const int TagSize   = 16;

    public static byte[] Encrypt(byte[] key, byte[] plaintext, string aad = "")
    {
        var blob  = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plaintext, blob.AsSpan(NonceSize, plaintext.Length),
            blob.AsSpan(NonceSize + plaintext.Length), Encoding.UTF8.GetBytes(aad));
        return blob;
    }

    /// <summary>Throws AuthenticationTagMismatchException for a wrong key, AAD or altered blob.</summary>
    public static byte[] Decrypt(byte[] key, byte[] blob, string aad = "")
    {
        if (blob.Length < NonceSize + TagSize)
            throw new CryptographicException("Encrypted data is too short.");
        var plain = new byte[blob.Length - NonceSize - TagSize];
        using var gcm = new AesGcm(key, TagSize);
        gcm.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, plain.Length),
            blob.AsSpan(NonceSize + plain.Length), plain, Encoding.UTF8.GetBytes(aad));
        return plain;
    }
}
