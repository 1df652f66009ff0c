using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace EvlaVio.Core.Models;

/// <summary>
/// Tracks a single file's transfer progress for the Active Transfers panel.
/// Updated from background transfer threads; UI subscribes via PropertyChanged.
/// </summary>
public sealed class ActiveTransferItem : INotifyPropertyChanged
{
    /// <summary>Unique key for this entry (assigned at creation).</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Per-item cancellation token source.
    /// Cancel this to abort only this transfer without affecting others.
    /// </summary>
    public CancellationTokenSource ItemCts { get; } = new();

    public string FileName { get; }

    /// <summary>"Upload" or "Download" — shown in the Active Transfers panel.</summary>
    public string Direction { get; }

    public long BytesTotal { get; }

    private long _bytesTransferred;
    public long BytesTransferred
    {
        // The volatile read pairs with the Interlocked writes, so a reader sees the latest full
        // 64-bit value.
        get => Volatile.Read(ref _bytesTransferred);
        set
        {
            Interlocked.Exchange(ref _bytesTransferred, value);
            OnPropertyChanged();
        }
    }

    private double _percent;
    public double Percent
    {
        get => _percent;
        set { _percent = value; OnPropertyChanged(); }
    }

    private string _statusText = "Starting...";
    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ActiveTransferItem(string fileName, long bytesTotal, string direction = "Upload")
    {
        FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        BytesTotal = bytesTotal;
        Direction = direction;
    }

    /// <summary>Called from I/O threads as chunks are transferred. Interlocked-safe.</summary>
    public void AddProgressDelta(long delta)
    {
        // Interlocked.Add returns the updated sum, so the percent and status text come from the
        // same value this call produced, even when other threads add chunks at the same time.
        long total = Interlocked.Add(ref _bytesTransferred, delta);
        OnPropertyChanged(nameof(BytesTransferred));
        // A zero or negative total gives 0% rather than a division by zero; for example 512 of
        // 2048 bytes gives 25.
        double pct = BytesTotal > 0 ? (total * 100.0 / BytesTotal) : 0.0;
        // Clamped to 0..100, so a negative delta or an overshoot past BytesTotal never shows
        // outside that range.
        Percent = Math.Min(100.0, Math.Max(0.0, pct));
        StatusText = $"{FormatBytes(total)} / {FormatBytes(BytesTotal)} • {Percent:F0}%";
    }

    /// <summary>Sets the absolute number of bytes transferred so far.</summary>
    public void UpdateProgressAbsolute(long totalBytes)
    {
        // This overwrites any sum built up by AddProgressDelta; the bytes count is replaced, not
        // added to.
        Interlocked.Exchange(ref _bytesTransferred, totalBytes);
        OnPropertyChanged(nameof(BytesTransferred));
        double pct = BytesTotal > 0 ? (totalBytes * 100.0 / BytesTotal) : 0.0;
        Percent = Math.Min(100.0, Math.Max(0.0, pct));
        StatusText = $"{FormatBytes(totalBytes)} / {FormatBytes(BytesTotal)} • {Percent:F0}%";
    }

    /// <summary>
    /// Units step by 1024, so 1536 bytes shows as "1.5 KB"; GB values get two decimals.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024L       => $"{bytes} B",
        < 1048576L    => $"{bytes / 1024.0:F1} KB",
        < 1073741824L => $"{bytes / 1048576.0:F1} MB",
        _             => $"{bytes / 1073741824.0:F2} GB",
    };

    /// <summary>
    /// PropertyChanged is raised on whichever thread set the value, often an I/O thread.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
