using System.Text.Json.Serialization;

namespace EvlaVio.Core.Models;

/// <summary>
/// One file or folder of the vault, as the encrypted index holds it. FolderPath is the folder the
/// entry lies in ("/" for the root); a file's contents are the blob named by its Id.
/// </summary>
public sealed class VaultEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public VaultEntryType Type { get; set; }
    public string FolderPath { get; set; } = "/";
    /// <summary>Plaintext size in bytes; 0 for folders.</summary>
    public long Size { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool IsStarred { get; set; }

    [JsonIgnore] public bool IsFile => Type == VaultEntryType.File;

    /// <summary>The path of a folder entry's own contents, e.g. "/docs/2024".</summary>
    [JsonIgnore] public string FullPath => FolderPath == "/" ? "/" + Name : FolderPath + "/" + Name;

    [JsonIgnore] public string SizeFormatted => IsFile ? FormatSize(Size) : "";

    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024L       => $"{bytes} B",
        < 1048576L    => $"{bytes / 1024.0:F1} KB",
        < 1073741824L => $"{bytes / 1048576.0:F1} MB",
        _             => $"{bytes / 1073741824.0:F2} GB",
    };
}
