/*
 * Unlocks the vault through Windows Hello in three gated steps: the device must offer Hello, a
 * stored secret must exist, and the Hello prompt must verify the user. Only then are the password
 * bytes unprotected from the stored secret and returned as the unlock result. Each failure maps to
 * its own status, and most of them carry a message steering the user back to the master password.
 */
using System.Security.Cryptography;

namespace EvlaVio.Core.Auth;

/// <summary>
/// Unlock through Windows Hello: once the Hello prompt verifies the user, the stored copy of the
/// master password is handed to the unlock.
/// </summary>
public sealed class WindowsHelloAuthProvider : IAuthProvider
{
    public string DisplayName => "Windows Hello";

    /// <summary>
    /// The setup check runs first, so the device is not queried at all when no secret file exists.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default) =>
        WindowsHelloSetupService.IsSetup && await WindowsHelloDevice.IsAvailableAsync(ct);

    public async Task<AuthResult> AuthenticateAsync(CancellationToken ct = default)
    {
        // The device is checked before setup, so when both are missing the user sees the device
        // message.
        if (!await WindowsHelloDevice.IsAvailableAsync(ct))
            return AuthResult.Fail(AuthResultStatus.BiometricUnavailable,
                "Windows Hello is not available on this device. Unlock with your master password.");
        if (!WindowsHelloSetupService.IsSetup)
            return AuthResult.Fail(AuthResultStatus.BiometricUnavailable,
                "Windows Hello unlock is not set up. Unlock with your master password.");

        // Only Verified goes on to read the secret; Canceled fails without a message, and any
        // other result counts as a failed verification.
        switch (await WindowsHelloDevice.RequestVerificationAsync("Unlock your vault", ct))
        {
            case WindowsHelloVerification.Verified:
                break;
            case WindowsHelloVerification.Canceled:
                return AuthResult.Fail(AuthResultStatus.Cancelled);
            default:
                return AuthResult.Fail(AuthResultStatus.BiometricFailed, "Windows Hello could not verify you.");
        }

        try
        {
            // A file deleted since the IsSetup check throws FileNotFoundException, an IOException,
            // and lands in the catch below.
            return AuthResult.Ok(WindowsHelloSetupService.ReadPassword());
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            return AuthResult.Fail(AuthResultStatus.Error,
                "The stored Windows Hello secret could not be read. Unlock with your master password.");
        }
    }
}
