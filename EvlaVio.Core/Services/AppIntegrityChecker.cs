using System.Security.Cryptography;

namespace EvlaVio.Core.Services;

/// <summary>
/// Checks at start-up that the crypto the vault rests on gives the published answers: AES-256-GCM
/// (GCM specification, test case 14) and HKDF-SHA256 (RFC 5869, test case 1). When one differs,
/// IsCorrupted is set and VaultService refuses to encrypt or decrypt.
/// </summary>
public sealed class AppIntegrityChecker
{
    private readonly Action<AuditEvent, string?> _audit;

    /// <summary>Set when a known-answer test failed; stays set for the life of the process.</summary>
    public static bool IsCorrupted { get; private set; }

    public AppIntegrityChecker(Action<AuditEvent, string?> audit) => _audit = audit;

    public async Task VerifyAsync()
    {
        var failed = await Task.Run(() =>
        {
            var failures = new List<string>();
            if (!AesGcmKnownAnswer()) failures.Add("AES-256-GCM");
            if (!HkdfKnownAnswer())   failures.Add("HKDF-SHA256");
            return failures;
        });

        if (failed.Count > 0) IsCorrupted = true;
        _audit(AuditEvent.AppIntegrityCheck, failed.Count == 0
            ? "Passed"
            : "FAILED: " + string.Join(", ", failed));
    }

    private static bool AesGcmKnownAnswer()
    {
        try
        {
            // Key, nonce and plaintext all zero (32, 12 and 16 bytes).
            var ciphertext = new byte[16];
            var tag        = new byte[16];
            using (var gcm = new AesGcm(new byte[32], 16))
                gcm.Encrypt(new byte[12], new byte[16], ciphertext, tag);
            return ciphertext.AsSpan().SequenceEqual(Convert.FromHexString("cea7403d4d606b6e074ec5d3baf39d18"))
                && tag.AsSpan().SequenceEqual(Convert.FromHexString("d0d1c8a799996bf0265b98b5d48ab919"));
        }
        catch (CryptographicException) { return false; }
    }

    private static bool HkdfKnownAnswer()
    {
        try
        {
            var ikm  = Enumerable.Repeat((byte)0x0b, 22).ToArray();
            var salt = Convert.FromHexString("000102030405060708090a0b0c");
            var info = Convert.FromHexString("f0f1f2f3f4f5f6f7f8f9");
            var okm  = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 42, salt, info);
            return okm.AsSpan().SequenceEqual(Convert.FromHexString(
                "3cb25f25faacd57a90434f64d0362f2a2d2d0a90cf1a5a4c5db02d56ecc4c5bf34007208d5b887185865"));
        }
        catch (CryptographicException) { return false; }
    }
}
