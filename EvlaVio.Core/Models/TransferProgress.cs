namespace EvlaVio.Core.Models;

/// <summary>Progress of one file transfer.</summary>
public sealed record TransferProgress(string FileName, long BytesTransferred, long BytesTotal);
