namespace EvlaVio.Core.Services;

/// <summary>Writes crash reports to diagnostic.log in the app's data folder, synchronously.</summary>
public sealed class DiagnosticLogger
{
    private readonly object _gate = new();

    public void WriteEmergencySync(string tag, Exception? ex)
    {
        var text = $"{DateTimeOffset.UtcNow:O} [{tag}]{Environment.NewLine}{ex}{Environment.NewLine}";
        lock (_gate)
        {
            try { File.AppendAllText(AppDataFolder.File("diagnostic.log"), text); }
            catch { /* nothing left to report to */ }
        }
    }
}
