namespace EvlaVio.Core.Storage;

/// <summary>
/// File access on the NAS share. Paths are relative to the vault root and use '/' separators.
/// </summary>
public interface INasStorage
{
    /// <summary>True while the session to the share is up.</summary>
    bool IsConnected { get; }

    /// <summary>Reads a whole file into memory.</summary>
    Task<byte[]> ReadFileBytesAsync(string remotePath, CancellationToken ct = default);

    /// <summary>
    /// Streams a file into a local temp file and returns it positioned at 0; disposing the stream
    /// deletes the temp file. Progress reports the bytes of each chunk read.
    /// </summary>
    Task<Stream> ReadFileAsync(string remotePath, CancellationToken ct = default,
        IProgress<long>? progress = null);

    /// <summary>Writes a stream to a file, replacing it; progress reports the bytes of each chunk.</summary>
    Task WriteFileAsync(string remotePath, Stream data,
        CancellationToken ct = default, IProgress<long>? progress = null);

    /// <summary>Writes a byte array to a file, replacing it.</summary>
    Task WriteFileBytesAsync(string remotePath, byte[] data, CancellationToken ct = default);

    /// <summary>Renames a file, replacing any file at the new path.</summary>
    Task RenameFileAsync(string oldPath, string newPath, CancellationToken ct = default);

    /// <summary>Deletes a file; a missing file is not an error.</summary>
    Task DeleteFileAsync(string remotePath, CancellationToken ct = default);

    Task<bool> FileExistsAsync(string remotePath, CancellationToken ct = default);

    /// <summary>The file's size in bytes, or -1 when it cannot be read.</summary>
    Task<long> GetFileSizeAsync(string remotePath, CancellationToken ct = default);

    /// <summary>Creates a directory and its parents.</summary>
    Task CreateDirectoryAsync(string remotePath, CancellationToken ct = default);

    /// <summary>Deletes the files of a directory, then the directory.</summary>
    Task DeleteDirectoryAsync(string remotePath, CancellationToken ct = default);

    Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken ct = default);

    /// <summary>Names of the files directly in a directory.</summary>
    Task<IReadOnlyList<string>> ListFilesAsync(string remotePath, CancellationToken ct = default);

    /// <summary>Names of the directories directly in a directory.</summary>
    Task<IReadOnlyList<string>> ListDirectoriesAsync(string remotePath, CancellationToken ct = default);

    /// <summary>Free and total bytes of the share, or (-1, -1) when it does not say.</summary>
    Task<(long Free, long Total)> GetStorageInfoAsync(CancellationToken ct = default);
}
