using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace EvlaVio.Core.Crypto;

/// <summary>
/// Generates and restores a one-time 32-character recovery code that encrypts the vault password.
///
/// WHY:
///   Argon2id key derivation is one-way. Without a recovery mechanism, a forgotten password means
///   permanent data loss with no path forward.
///
/// SECURITY:
///   - Code = 16 cryptographically random bytes, displayed as 32 hex chars (128-bit entropy)
///   - Key  = HKDF-SHA256(codeBytes, salt=randomSalt-32-bytes, info="VaultNX-Recovery-v1")
///   - AEAD = AES-GCM(key, nonce=random-12-bytes, plaintext=password-padded-to-32-bytes)
///   - The plaintext password is zero-padded to 32 bytes before encryption so its true length is
///     not exposed in the file ciphertext.
///   - Magic bytes ("AVR1") at file start for easy identification
///   - recoveryCode + plaintextPassword zeroed immediately after use
///
/// FILE LAYOUT (100 bytes, .vaultrecovery):
///   [0..3]    magic  "AVR1"
///   [4..7]    reserved (zero)
///   [8..39]   random salt (32 bytes)
///   [40..51]  nonce (12 bytes)
///   [52..83]  ciphertext (32 bytes padded)
///   [84..99]  GCM auth tag (16 bytes)
///
/// RESTORE FLOW:
///   User enters the 32-char code → derive key via HKDF → decrypt → return original password bytes.
///   Caller then opens the vault with the original password and lets the user set a new one.
/// </summary>
public static class VaultPasswordRecovery
{
    /// <summary>
    /// Part of the key derivation; changing this string makes every existing recovery file
    /// undecryptable.
    /// </summary>
    private static readonly byte[] HkdfInfo = Encoding.UTF8.GetBytes("VaultNX-Recovery-v1");
    private const uint MagicValue = 0x41565231; // "AVR1"
    private const int FileSize = 100;
    /// <summary>
    /// Also used as the HKDF salt length, the AES key length and the hex code length, which all
    /// happen to be 32.
    /// </summary>
    private const int MaxPasswordLen = 32;

    /// <summary>
    /// Generates a fresh recovery code + recovery file payload.
    /// Caller is responsible for writing the file to disk.
    /// </summary>
    /// <returns>
    /// RecoveryCode: dash-separated 32-char hex code shown once in the UI.
    /// FileBytes: 100-byte recovery file ready to write.
    /// </returns>
    public static (string RecoveryCode, byte[] FileBytes) GenerateRecoveryFile(byte[] passwordBytes)
    {
        if (passwordBytes is null || passwordBytes.Length == 0)
            throw new ArgumentException("Password bytes must not be empty.");
        // The plaintext slot in the file is fixed at 32 bytes, so longer passwords cannot fit.
        if (passwordBytes.Length > MaxPasswordLen)
            throw new ArgumentException($"Password must be at most {MaxPasswordLen} bytes.");

        // 1. Random 16-byte recovery code (128-bit entropy)
        var codeBytes = new byte[16];
        RandomNumberGenerator.Fill(codeBytes);

        // 2. Random 32-byte HKDF salt + 12-byte AEAD nonce
        var hkdfSalt = new byte[MaxPasswordLen];
        var nonce    = new byte[VaultCrypto.NonceSize];
        RandomNumberGenerator.Fill(hkdfSalt);
        RandomNumberGenerator.Fill(nonce);

        // 3. Derive AEAD key from code + salt
        var aesKey = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            codeBytes,
            outputLength: MaxPasswordLen,
            salt: hkdfSalt,
            info: HkdfInfo);

        // 4. Pad password to 32 bytes (don't expose its true length in ciphertext)
        var plaintext = new byte[MaxPasswordLen];
        // Trailing bytes stay zero; RestorePassword strips them, so a password that itself ends in
        // 0x00 bytes comes back shorter.
        Buffer.BlockCopy(passwordBytes, 0, plaintext, 0, passwordBytes.Length);

        byte[] ciphertext = new byte[MaxPasswordLen];
        var    tag        = new byte[VaultCrypto.TagSize];

        using (var aes = new AesGcm(aesKey, tagSizeInBytes: VaultCrypto.TagSize))
        {
            aes.Encrypt(nonce, plaintext, ciphertext, tag);
        }
        CryptographicOperations.ZeroMemory(aesKey);
        CryptographicOperations.ZeroMemory(plaintext);

        // 5. Assemble 100-byte file
        var fileBytes = new byte[FileSize];
        // Bytes 4..7 stay zero as the reserved field.
        BinaryPrimitives.WriteUInt32BigEndian(fileBytes.AsSpan(0), MagicValue);
        hkdfSalt    .CopyTo(fileBytes.AsSpan(8));
        nonce       .CopyTo(fileBytes.AsSpan(40));
        ciphertext  .CopyTo(fileBytes.AsSpan(52));
        tag         .CopyTo(fileBytes.AsSpan(84));

        // 6. Format code as XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX for easier reading by the user
        var rawHex = Convert.ToHexString(codeBytes);
        // 16 bytes give 32 hex chars, split 8-8-8-8, e.g. "0A1B2C3D-..." with four groups.
        var displayCode = $"{rawHex[0..8]}-{rawHex[8..16]}-{rawHex[16..24]}-{rawHex[24..32]}";

        CryptographicOperations.ZeroMemory(codeBytes);
        return (displayCode, fileBytes);
    }

    /// <summary>
    /// Restores a password from a recovery file + user-entered code.
    /// Returns the original password bytes (zero-padding stripped).
    /// </summary>
    /// <exception cref="ArgumentException">Code format invalid.</exception>
    /// <exception cref="InvalidDataException">File format invalid.</exception>
    /// <exception cref="CryptographicException">Wrong code or tampered file.</exception>
    public static byte[] RestorePassword(byte[] fileBytes, string recoveryCode)
    {
        if (fileBytes is null || fileBytes.Length != FileSize)
            throw new InvalidDataException($"Invalid recovery file — expected {FileSize} bytes.");

        var magic = BinaryPrimitives.ReadUInt32BigEndian(fileBytes.AsSpan(0));
        if (magic != MagicValue)
            throw new InvalidDataException("Not a VaultNX recovery file (magic mismatch).");

        // Normalize code: strip dashes, uppercase, validate length
        var hex = (recoveryCode ?? "").Replace("-", "").ToUpperInvariant().Trim();
        // The length is checked after dashes and spaces at the ends are removed, so "AAAA...-..."
        // with dashes passes with 35 chars typed.
        if (hex.Length != MaxPasswordLen)   // 32 hex chars = 16 bytes
            throw new ArgumentException("Recovery code must be 32 hex characters (dashes optional).");

        byte[] codeBytes;
        try { codeBytes = Convert.FromHexString(hex); }
        catch (FormatException) { throw new ArgumentException("Recovery code contains invalid characters."); }

        // Slices copy, so these arrays follow the layout offsets 8, 40, 52 and 84 written by
        // GenerateRecoveryFile.
        var hkdfSalt   = fileBytes[8..40];
        var nonce      = fileBytes[40..52];
        var ciphertext = fileBytes[52..84];
        var tag        = fileBytes[84..100];

        var aesKey = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            codeBytes,
            outputLength: MaxPasswordLen,
            salt: hkdfSalt,
            info: HkdfInfo);
        // Code bytes are zeroed before decryption so they are cleared even if the tag check
        // throws.
        CryptographicOperations.ZeroMemory(codeBytes);

        var plaintext = new byte[MaxPasswordLen];
        try
        {
            using var aes = new AesGcm(aesKey, tagSizeInBytes: VaultCrypto.TagSize);
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
        }
        catch (AuthenticationTagMismatchException)
        {
            // Zeroed before rethrowing so no partial plaintext is left behind on a failed tag
            // check.
            CryptographicOperations.ZeroMemory(plaintext);
            throw new CryptographicException(
                "Recovery failed — wrong code or the file has been tampered with.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(aesKey);
        }

        // Strip trailing zero padding to recover original password length
        int realLen = MaxPasswordLen;
        while (realLen > 0 && plaintext[realLen - 1] == 0) realLen--;

        // An all-zero plaintext gives realLen 0 and an empty result.
        var result = new byte[realLen];
        Buffer.BlockCopy(plaintext, 0, result, 0, realLen);
        CryptographicOperations.ZeroMemory(plaintext);

        return result;
    }

    /// <summary>
    /// Returns true if the code looks like a valid recovery code (used by UI for live validation
    /// before the user clicks Restore).
    /// </summary>
    public static bool IsValidCodeFormat(string? code)
    {
        // Unlike RestorePassword this does not Trim, so a code with surrounding spaces is rejected
        // here but accepted at restore.
        var hex = (code ?? "").Replace("-", "").ToUpperInvariant();
        if (hex.Length != MaxPasswordLen) return false;
        foreach (var ch in hex)
            if (!Uri.IsHexDigit(ch)) return false;
        return true;
    }

    /// <summary>Formats a raw hex code as XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX for display.</summary>
    public static string FormatCode(string rawHex)
    {
        var hex = rawHex.Replace("-", "").ToUpperInvariant();
        // Assumes at least 32 hex chars after dashes are removed; shorter input throws from the
        // range slice.
        return $"{hex[0..8]}-{hex[8..16]}-{hex[16..24]}-{hex[24..32]}";
    }
}
