namespace EvlaVio.Core.Models;

/// <summary>A saved NAS connection. The password is kept only as a ProtectedData blob.</summary>
public sealed class NasConnectionConfig
{
    public string Host { get; set; } = "";
    public string ShareName { get; set; } = "";
    public string VaultRoot { get; set; } = "evlavio";
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "WORKGROUP";
    public int Port { get; set; } = 445;
    public byte[] EncryptedPassword { get; set; } = [];
    public string DisplayName { get; set; } = "";
}
