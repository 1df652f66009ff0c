using EvlaVio.Core.Crypto;

namespace EvlaVio.Core.Auth;

/// <summary>
/// Orchestrates authentication → key derivation → unlock.
/// Wraps password auth; the key is derived with Argon2id.
/// The returned VaultKey must be Disposed when the vault locks.
/// </summary>
public sealed class AuthService
{
    private readonly PasswordAuthProvider _passwordProvider;

    /// <summary>Fires when the vault is locked (idle timeout, manual lock, etc.).</summary>
    public event EventHandler? VaultLocked;

    /// <summary>Fires when the vault is unlocked with a derived key.</summary>
    public event EventHandler<VaultKey>? VaultUnlocked;

    public AuthService(PasswordAuthProvider passwordProvider)
    {
        _passwordProvider = passwordProvider;
    }

    /// <summary>
    /// Authenticate and derive the MEK-based VaultKey.
    /// Caller is responsible for loading/storing the vault blob and calling Dispose on the key.
    /// </summary>
    public async Task<VaultKey?> UnlockAsync(byte[] argon2Salt, string? encryptedMek = null, CancellationToken ct = default)
    {
        // The provider returns Cancelled or Error as a non-success result; those give null here
        // with no event raised.
        var result = await _passwordProvider.AuthenticateAsync(ct);
        if (!result.IsSuccess || result.KeyBytes is null) return null;

        // Argon2id is run on the thread pool so the caller's thread is not blocked; the password
        // bytes are zeroed inside VaultKey.
        // A wrong password makes the MEK unwrap throw CryptographicException to the caller.
        var key = await BuildKeyAsync(result.KeyBytes, argon2Salt, encryptedMek);
        // Handlers get the same VaultKey the caller owns; after Lock disposes it, their accessors
        // throw.
        VaultUnlocked?.Invoke(this, key);
        return key;
    }

    public void Lock(VaultKey? key)
    {
        // Disposing zeroes all keys; VaultLocked fires even when key is null.
        key?.Dispose();
        VaultLocked?.Invoke(this, EventArgs.Empty);
    }

    private static Task<VaultKey> BuildKeyAsync(byte[] passwordBytes, byte[] argon2Salt, string? encryptedMek) =>
        Task.Run(() => new VaultKey(passwordBytes, argon2Salt, encryptedMek));
}
