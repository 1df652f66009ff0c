using EvlaVio.Core.Crypto;

namespace EvlaVio.Core.Auth;

/// <summary>
/// Password-based auth — caller supplies the password via a Func (so the UI can show a dialog).
/// </summary>
public sealed class PasswordAuthProvider : IAuthProvider
{
    /// <summary>
    /// Shown in UI; there is no password check here, a wrong password surfaces only when the MEK
    /// fails to decrypt.
    /// </summary>
    public string DisplayName => "Master Password";

    /// <summary>
    /// Set this before calling AuthenticateAsync. It should trigger a password UI dialog
    /// and return the entered password as a char[].
    /// </summary>
    public Func<Task<char[]>>? PasswordFunc { get; set; }

    public Task<bool> IsAvailableAsync(CancellationToken ct = default) =>
        Task.FromResult(true);    // password is always available

    public async Task<AuthResult> AuthenticateAsync(CancellationToken ct = default)
    {
        if (PasswordFunc is null)
            return AuthResult.Fail(AuthResultStatus.Error, "No password prompt configured.");

        var pw = await PasswordFunc();
        // A null or empty entry is treated as the user cancelling, not as a wrong password.
        if (pw is null || pw.Length == 0)
            return AuthResult.Fail(AuthResultStatus.Cancelled, "");

        // The char[] from the prompt is not cleared here.
        var bytes = SecureMemory.CharArrayToBytes(pw);
        return AuthResult.Ok(bytes);
    }
}
