namespace EvlaVio.Core.Services;

/// <summary>
/// Appends one line an event to audit.log in the app's data folder:
/// UTC time, event and detail, tab-separated. Writing never throws into the caller.
/// </summary>
public sealed class AuditLogger : IDisposable
{
    private readonly object _gate = new();
    private bool _disposed;

    public Task LogAsync(AuditEvent ev, string? detail = null)
    {
        Log(ev, detail);
        return Task.CompletedTask;
    }

    public void Log(AuditEvent ev, string? detail = null)
    {
        var line = $"{DateTimeOffset.UtcNow:O}\t{ev}\t{detail?.ReplaceLineEndings(" ")}{Environment.NewLine}";
        lock (_gate)
        {
            if (_disposed) return;
            try { File.AppendAllText(AppDataFolder.File("audit.log"), line); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
    }
}
