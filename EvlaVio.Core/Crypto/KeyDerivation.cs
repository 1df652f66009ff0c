using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace EvlaVio.Core.Crypto;

/// <summary>
/// The derivation steps of the key hierarchy that VaultKey holds:
/// password → Argon2id → master key; MEK → HKDF-SHA256 → VEK and manifest key; VEK + file id →
/// HKDF-SHA256 → per-file key. Each HKDF step has its own info label, so no two keys coincide.
/// </summary>
public static class KeyDerivation
{
    public const int KeySize  = 32;
    public const int SaltSize = 32;

    // Argon2id cost: 64 MiB, 3 passes, 2 lanes.
    private const int Argon2MemoryKiB   = 64 * 1024;
    private const int Argon2Iterations  = 3;
    private const int Argon2Parallelism = 2;

    private static readonly byte[] VekInfo      = Encoding.UTF8.GetBytes("EvlaVio-VEK-v1");
    private static readonly byte[] ManifestInfo = Encoding.UTF8.GetBytes("EvlaVio-Manifest-v1");
    private static readonly byte[] VerifyLabel  = Encoding.UTF8.GetBytes("EvlaVio-Verify-v1");
    private const string FileInfoPrefix = "EvlaVio-File-v1:";

    /// <summary>Argon2id over the password bytes and salt; returns a 32-byte master key.</summary>
    public static byte[] DeriveMasterKey(byte[] passwordBytes, byte[] salt)
    {
        using var argon = new Argon2id(passwordBytes)
        {
            Salt                = salt,
            MemorySize          = Argon2MemoryKiB,
            Iterations          = Argon2Iterations,
            DegreeOfParallelism = Argon2Parallelism,
        };
        return argon.GetBytes(KeySize);
    }

    public static byte[] DeriveVaultEncryptionKey(byte[] mek) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, mek, KeySize, info: VekInfo);

    public static byte[] DeriveManifestKey(byte[] mek) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, mek, KeySize, info: ManifestInfo);

    public static byte[] DeriveFileKey(byte[] vek, string fileId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, vek, KeySize,
            info: Encoding.UTF8.GetBytes(FileInfoPrefix + fileId));

    /// <summary>HMAC-SHA256 of a fixed label under the master key, stored in vault.cfg.</summary>
    public static byte[] CreateVerificationToken(byte[] masterKey) =>
        HMACSHA256.HashData(masterKey, VerifyLabel);

    /// <summary>Compares in fixed time, so the time taken says nothing of how much matched.</summary>
    public static bool VerifyMasterKey(byte[] masterKey, byte[] token) =>
        CryptographicOperations.FixedTimeEquals(CreateVerificationToken(masterKey), token);

    public static byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(SaltSize);
}
