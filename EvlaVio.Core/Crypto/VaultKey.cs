namespace EvlaVio.Core.Crypto;

/// <summary>
/// Holds the in-memory vault key hierarchy.
///
/// KEY HIERARCHY:
///   password → Argon2id → master_key
///   master_key → AES-256-GCM → MEK  (decrypt stored blob)
///   MEK → HKDF → vault_encryption_key (VEK)
///   MEK → HKDF → manifest_key
///   VEK + fileId → HKDF → per-file key
///
/// SECURITY RULES:
///   - Never serialize, log, or persist any field of this class except the blob.
///   - Zero buffers immediately on Dispose.
///   - Password bytes are zeroed immediately after the master key has been derived.
/// </summary>
public sealed class VaultKey : IDisposable
{
    /// <summary>
    /// Zeroed in place by Dispose, so these buffers must stay owned by this instance; the private
    /// constructor takes ownership of the masterKey array it is given.
    /// </summary>
    private readonly byte[] _masterKey;
    private readonly byte[] _mek;
    private readonly byte[] _vek;
    private readonly byte[] _manifestKey;
    private bool _disposed;

    private DateTimeOffset _lastActivity;

    /// <summary>
    /// Unlock with an existing password + salt + encrypted MEK blob.
    /// Derives master_key via Argon2id, then decrypts MEK.
    /// </summary>
    public VaultKey(byte[] passwordBytes, byte[] argon2Salt, string? encryptedMek = null)
    {
        if (passwordBytes is null || passwordBytes.Length == 0)
            throw new ArgumentException("Password bytes must not be empty.");
        if (argon2Salt is null || argon2Salt.Length != KeyDerivation.SaltSize)
            throw new ArgumentException("Invalid Argon2 salt length.");

        _masterKey = KeyDerivation.DeriveMasterKey(passwordBytes, argon2Salt);

        // Zero password immediately — we have the master key now
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);

        // "NEW" is a sentinel checked before the empty test, so a fresh vault gets a random MEK
        // rather than the legacy copy of the master key.
        if (encryptedMek == "NEW")
        {
            // Create a brand-new random MEK
            _mek = new byte[KeyDerivation.KeySize];
            System.Security.Cryptography.RandomNumberGenerator.Fill(_mek);
        }
        else if (string.IsNullOrEmpty(encryptedMek))
        {
            // Legacy path: MEK = master_key, no encrypted blob
            _mek = new byte[KeyDerivation.KeySize];
            // Copied rather than aliased, so zeroing _mek and _masterKey in Dispose acts on two
            // separate buffers.
            Array.Copy(_masterKey, _mek, KeyDerivation.KeySize);
        }
        else
        {
            // Decrypt the stored MEK blob
            var blob = Convert.FromBase64String(encryptedMek);
            // A wrong password gives a different master key, so decryption fails here and no
            // sub-keys are derived.
            _mek = VaultCrypto.Decrypt(_masterKey, blob, aad: "MEK");
        }

        // VEK and manifest key depend only on the MEK, which is why a password change keeps every
        // file key unchanged.
        _vek         = KeyDerivation.DeriveVaultEncryptionKey(_mek);
        _manifestKey = KeyDerivation.DeriveManifestKey(_mek);
        _lastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>Create a VaultKey from pre-derived sub-keys (used by CreateWithNewPassword).</summary>
    private VaultKey(byte[] masterKey, byte[] mek)
    {
        _masterKey   = masterKey;
        // The MEK is copied so this instance can zero its own buffer without wiping the source
        // key's MEK, and the reverse.
        _mek         = new byte[KeyDerivation.KeySize]; Array.Copy(mek, _mek, KeyDerivation.KeySize);
        _vek         = KeyDerivation.DeriveVaultEncryptionKey(_mek);
        _manifestKey = KeyDerivation.DeriveManifestKey(_mek);
        _lastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Creates a new VaultKey with a different master key but the SAME MEK.
    /// Used when the user changes their password — the vault data doesn't need to be re-encrypted.
    /// </summary>
    public VaultKey CreateWithNewPassword(byte[] newPasswordBytes, byte[] newSalt)
    {
        EnsureNotDisposed();
        Touch();
        // The new salt is not length-checked here, unlike the public constructor which requires 32
        // bytes.
        var newMaster = KeyDerivation.DeriveMasterKey(newPasswordBytes, newSalt);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(newPasswordBytes);
        // The returned key holds a copy of this MEK; disposing either instance leaves the other
        // usable.
        return new VaultKey(newMaster, _mek);
    }

    /// <summary>Encrypts the current MEK under the master key for on-disk storage.</summary>
    public string GetEncryptedMekBase64()
    {
        EnsureNotDisposed();
        Touch();
        // The "MEK" AAD must match the one used in the constructor's Decrypt, or stored blobs fail
        // to open.
        var blob = VaultCrypto.Encrypt(_masterKey, _mek, aad: "MEK");
        return Convert.ToBase64String(blob);
    }

    // ── Key accessors ────────────────────────────────────────────────────────

    /// <summary>Derives a per-file encryption key from the VEK and the file's ID.</summary>
    public byte[] DeriveFileKey(string fileId)
    {
        EnsureNotDisposed();
        Touch();
        return KeyDerivation.DeriveFileKey(_vek, fileId);
    }

    /// <summary>Manifest HMAC key — used by VaultService to sign/verify the vault index.</summary>
    public ReadOnlySpan<byte> ManifestKey
    {
        get
        {
            EnsureNotDisposed();
            Touch();
            // The span points at the live buffer, so it reads as zeros once Dispose has run.
            return _manifestKey;
        }
    }

    /// <summary>Master key bytes — used to verify the stored verification token.</summary>
    public ReadOnlySpan<byte> MasterKey
    {
        get
        {
            EnsureNotDisposed();
            Touch();
            return _masterKey;
        }
    }

    /// <summary>Returns true if the supplied verification token matches this vault's master key.</summary>
    public bool VerifyAgainstToken(byte[] verificationToken) =>
        KeyDerivation.VerifyMasterKey(_masterKey, verificationToken);

    /// <summary>Pre-computes the verification token for writing a new vault blob.</summary>
    public byte[] GetVerificationToken() =>
        KeyDerivation.CreateVerificationToken(_masterKey);

    /// <summary>Returns a copy of the manifest key that the caller owns and must zero when done.</summary>
    public byte[] GetManifestKeyCopy()
    {
        EnsureNotDisposed();
        Touch();
        var copy = new byte[_manifestKey.Length];
        _manifestKey.CopyTo(copy, 0);
        return copy;
    }

    /// <summary>
    /// Only methods that call Touch refresh this; VerifyAgainstToken and GetVerificationToken do
    /// not count as activity.
    /// </summary>
    public DateTimeOffset LastActivity => _lastActivity;

    /// <summary>Returns true if more time has passed than the given timeout since last activity.</summary>
    public bool IsIdleExpired(TimeSpan timeout) =>
        DateTimeOffset.UtcNow - _lastActivity > timeout;

    private void Touch() => _lastActivity = DateTimeOffset.UtcNow;

    // ── Disposal ─────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        // Set before zeroing so a repeat Dispose returns early and later accessors throw.
        _disposed = true;

        if (_masterKey    is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_masterKey);
        if (_mek          is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_mek);
        if (_vek          is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_vek);
        if (_manifestKey  is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_manifestKey);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void EnsureNotDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(VaultKey),
                "Vault is locked. Authenticate again to unlock.");
    }

}
