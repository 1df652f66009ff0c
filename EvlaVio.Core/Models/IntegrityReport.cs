namespace EvlaVio.Core.Models;

/// <summary>The outcome of an integrity check: the names of the files found missing or damaged.</summary>
public sealed class IntegrityReport
{
    public int FilesChecked { get; set; }
    public List<string> MissingFiles { get; } = new();
    public List<string> CorruptFiles { get; } = new();
    public bool IsHealthy => MissingFiles.Count == 0 && CorruptFiles.Count == 0;
}
