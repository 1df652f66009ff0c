namespace EvlaVio.Core.Storage;

/// <summary>
/// vault.cfg at the vault root, JSON with camelCase names: the Argon2id salt, the MEK wrapped under
/// the master key and the master key's verification token, each base64.
/// </summary>
public sealed class VaultConfig
{
    public string Argon2Salt { get; set; } = "";
    public string? EncryptedMek { get; set; }
    public string VerificationToken { get; set; } = "";
}
