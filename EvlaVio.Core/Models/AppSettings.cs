namespace EvlaVio.Core.Models;

/// <summary>The typed part of settings.json; VaultService keeps any other keys the file holds.</summary>
public sealed class AppSettings
{
    public List<NasConnectionConfig> Connections { get; set; } = new();
    public int AutoLockMinutes { get; set; } = 15;
    public bool ClipboardClear { get; set; } = true;
    public int ClipboardClearSec { get; set; } = 30;
    public bool StartMinimized { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseStatus { get; set; }
}
