using System.Collections.Concurrent;
using System.Diagnostics;

namespace EvlaVio.Core.Models;

/// <summary>
/// Aggregate progress of a bulk transfer: files and bytes done of the total, speed, ETA, and one
/// ActiveTransferItem per file in flight. Updated from the transfer threads. Bytes are those that
/// cross the network (the encrypted blobs).
/// </summary>
public sealed class BulkTransferProgress
{
    private readonly ConcurrentDictionary<string, ActiveTransferItem> _active = new();
    private readonly Stopwatch _clock = new();
    private int  _completedFiles;
    private long _transferredBytes;

    public int  TotalFiles { get; private set; }
    public long TotalBytes { get; private set; }
    public int  CompletedFiles   => Volatile.Read(ref _completedFiles);
    public long TransferredBytes => Interlocked.Read(ref _transferredBytes);

    public IReadOnlyList<ActiveTransferItem> ActiveItems => _active.Values.ToList();

    public double BytesPerSecond =>
        _clock.Elapsed.TotalSeconds > 0 ? TransferredBytes / _clock.Elapsed.TotalSeconds : 0;

    /// <summary>Null until a speed is known.</summary>
    public TimeSpan? Eta => BytesPerSecond > 0
        ? TimeSpan.FromSeconds(Math.Max(0, TotalBytes - TransferredBytes) / BytesPerSecond)
        : null;

    internal void Begin(int totalFiles, long totalBytes)
    {
        TotalFiles = totalFiles;
        TotalBytes = totalBytes;
        _clock.Restart();
    }

    internal ActiveTransferItem StartItem(string fileName, long bytesTotal, string direction)
    {
        var item = new ActiveTransferItem(fileName, bytesTotal, direction);
        _active[item.Id] = item;
        return item;
    }

    internal void AddBytes(ActiveTransferItem item, long delta)
    {
        item.AddProgressDelta(delta);
        Interlocked.Add(ref _transferredBytes, delta);
    }

    internal void CompleteItem(ActiveTransferItem item)
    {
        _active.TryRemove(item.Id, out _);
        Interlocked.Increment(ref _completedFiles);
    }

    /// <summary>A failed or cancelled item leaves the active list without counting as done.</summary>
    internal void DropItem(ActiveTransferItem item)
    {
        _active.TryRemove(item.Id, out _);
    }
}
