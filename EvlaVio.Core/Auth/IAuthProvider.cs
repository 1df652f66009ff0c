namespace EvlaVio.Core.Auth;

public enum AuthResultStatus
{
    Success,
    WrongPassword,
    BiometricFailed,
    BiometricUnavailable,
    Cancelled,
    Error
}

public sealed class AuthResult
{
    public AuthResultStatus Status { get; init; }
    /// <summary>
    /// Raw password bytes; VaultKey zeroes this same array during derivation.
    /// </summary>
    public byte[]?          KeyBytes { get; init; }   // only valid on Success
    public bool IsSuccess => Status == AuthResultStatus.Success;
    public static AuthResult Ok(byte[] keyBytes) => new() { Status = AuthResultStatus.Success, KeyBytes = keyBytes };
    /// <summary>
    /// Fail never sets KeyBytes, so it stays null on every non-success status.
    /// </summary>
    public static AuthResult Fail(AuthResultStatus status, string msg = "") => new() { Status = status, Message = msg };
    public string Message { get; init; } = "";
}

/// <summary>
/// Contract for an authentication provider.
/// Returns the raw key bytes (to be zeroed by caller after use) on success.
/// </summary>
public interface IAuthProvider
{
    string DisplayName { get; }
    Task<bool> IsAvailableAsync(CancellationToken ct = default);
    Task<AuthResult> AuthenticateAsync(CancellationToken ct = default);
}
