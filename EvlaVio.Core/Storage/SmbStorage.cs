using System.Buffers;
using System.Net;
using System.Net.Sockets;
using SMBLibrary;
using SMBLibrary.Client;
using FileAttributes = SMBLibrary.FileAttributes;

namespace EvlaVio.Core.Storage;

/// <summary>
/// <see cref="INasStorage"/> implementation backed by an SMB2 file share.
///   - Transient SMB error retries
///   - Chunked I/O with NT_STATUS pass-through
///   - Write-with-replace
///   - Directory listing / existence / deletion
/// </summary>
public sealed class SmbStorage : INasStorage, IDisposable
{
    // -- Connection parameters -------------------------------------------------

    private readonly string _host;
    private readonly string _shareName;
    private readonly string _vaultRoot;
    private readonly string _domain;
    private readonly string _username;
    private readonly string _password;
    private readonly int    _port;

    // -- Connection state ------------------------------------------------------

    private SMB2Client?   _client;
    private ISMBFileStore? _fileStore;

    /// <summary>
    /// SemaphoreSlim is not reentrant, so every member that touches _client or _fileStore waits
    /// here once, and the *Internal helpers assume the caller already holds it and never wait on it
    /// themselves.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool _disposed;

    // -- SMB max chunk negotiated at connect time -----------------------------

    private int _writeChunk = DefaultChunk;
    private int _readChunk  = DefaultChunk;

    /// <summary>True when the TCP + SMB session is committed to a share.</summary>
    public bool IsConnected => _client?.IsConnected == true;

    // -- Default chunk sizes ---------------------------------------------------

    private const int DefaultChunk = 65536;         // 64 KB
    private const int MaxChunkCap  = 1024 * 1024;   // 1 MB cap

    // -- Retry configuration ---------------------------------------------------

    private const int MaxRetries = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    // ========================================================================

    /// <param name="host">NAS IP or hostname, e.g. "192.168.1.100" or "nas.local"</param>
    /// <param name="shareName">SMB share name</param>
    /// <param name="vaultRoot">Folder inside the share to use as vault root. Empty = share root.</param>
    /// <param name="username">Share username</param>
    /// <param name="password">Share password</param>
    /// <param name="domain">Windows domain, typically "WORKGROUP"</param>
    /// <param name="port">TCP port. Default 445 (Microsoft-ds SMB)</param>
    public SmbStorage(
        string  host,
        string  shareName,
        string  vaultRoot,
        string  username,
        string  password,
        string  domain   = "WORKGROUP",
        int     port     = 445)
    {
        _host       = host       ?? throw new ArgumentNullException(nameof(host));
        _shareName  = shareName  ?? throw new ArgumentNullException(nameof(shareName));
        // A null root is treated as no root. Trailing forward slashes are trimmed and inner ones
        // become the backslashes of SMB paths.
        _vaultRoot  = vaultRoot?.TrimEnd('/').Replace('/', '\\') ?? "";
        _username   = username   ?? throw new ArgumentNullException(nameof(username));
        _password   = password    ?? throw new ArgumentNullException(nameof(password));
        _domain     = domain;
        _port       = port;
    }

    // ======================================================================
    // Connect / Disconnect
    // ======================================================================

    /// <summary>Opens TCP connection and performs SMB2 negotiate + login.</summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // This waits on _lock, so it is only called after the lock has been released; the retry
        // paths release it in their finally blocks before reconnecting.
        await _lock.WaitAsync(ct);
        try
        {
            // An early return keeps the existing session. A new client is only built when the
            // current one reports it is disconnected.
            if (IsConnected) return;

            _client = new SMB2Client();

            // Resolve hostname
            var ip = await ResolveHostAsync(_host, ct);
            var connected = _client.Connect(ip, SMBTransportType.DirectTCPTransport);
            if (!connected)
                throw new NasConnectionException($"Could not establish TCP connection to {_host}:{_port}.");

            // Login with SMB2
            var loginStatus = _client.Login(_domain, _username, _password);
            if (loginStatus != NTStatus.STATUS_SUCCESS)
                throw new NasConnectionException(
                    $"SMB authentication failed for user '{_domain}\\{_username}'. Status: {loginStatus}");

            // Tree connect to the specific share
            _fileStore = _client.TreeConnect(_shareName, out var treeStatus);
            if (treeStatus != NTStatus.STATUS_SUCCESS)
                throw new NasConnectionException(
                    $"Could not connect to share '\\\\{_host}\\{_shareName}'. Status: {treeStatus}");

            // Negotiate max I/O sizes with the server
            uint negWrite = _client.MaxWriteSize;
            // The negotiated size is capped at 1 MB, and 0 falls back to 64 KB. A server offering
            // 8 MB gives 1,048,576, so the int cast always fits.
            _writeChunk = negWrite > 0 ? (int)Math.Min(negWrite, MaxChunkCap) : DefaultChunk;

            uint negRead = _client.MaxReadSize;
            _readChunk = negRead > 0 ? (int)Math.Min(negRead, MaxChunkCap) : DefaultChunk;

            // Ensure vault root directory exists
            await CreateDirectoryInternalAsync(VaultPath(""), ct);
        }
        catch
        {
            // A failed login or share connect leaves no half-open session for the early return.
            try { _client?.Disconnect(); } catch { }
            throw;
        }
        finally { _lock.Release(); }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // The store is cleared first, and Logoff and Disconnect errors are swallowed, so the
            // state always ends up disconnected.
            _fileStore = null;
            try { _client?.Logoff(); }     catch { }
            try { _client?.Disconnect(); } catch { }
            _client = null;
        }
        finally { _lock.Release(); }
    }

    // ======================================================================
    // INasStorage - File read
    // ======================================================================

    /// <inheritdoc/>
    public async Task<byte[]> ReadFileBytesAsync(string remotePath, CancellationToken ct = default)
    {
        // The temp-file stream is disposed, and its file deleted, once the bytes have been copied
        // into memory.
        await using Stream stream = await ReadFileAsync(remotePath, ct);
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, ct);
        return ms.ToArray();
    }

    public async Task<Stream> ReadFileAsync(string remotePath, CancellationToken ct = default,
        IProgress<long>? progress = null)
    {
        // Instead of an in-memory MemoryStream (which would OOM on large vaults),
        // stream into a temp file.  Callers get a seekable, readable stream whose
        // precise byte count is known via .Length, and the file is deleted when
        // the stream is disposed.
        string tempPath = Path.Combine(
            Path.GetTempPath(), $"smb_rd_{Guid.NewGuid():N}.tmp");

        // DeleteOnClose removes the temp file whenever the stream is disposed, including the
        // disposals on the error paths below. FileShare.None keeps other openers out while it is
        // filled.
        var fs = new FileStream(
            tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
            MaxChunkCap,
            FileOptions.Asynchronous | FileOptions.DeleteOnClose);

        long offset  = 0;
        int  maxRetries = 5;
        int  attempt = 0;

        while (true)
        {
            object? handle = null;
            NTStatus status;

            // ── Phase 1: open the remote file ────────────────────────────────
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();

                string fullPath = VaultPath(remotePath);
                status = _fileStore!.CreateFile(
                    out handle,
                    out _,
                    fullPath,
                    AccessMask.GENERIC_READ,
                    FileAttributes.Normal,
                    ShareAccess.Read,
                    CreateDisposition.FILE_OPEN,
                    CreateOptions.FILE_NON_DIRECTORY_FILE,
                    securityContext: null);

                if (status != NTStatus.STATUS_SUCCESS)
                {
                    // Disposing before the throw deletes the temp file. Every non-success open
                    // status is reported as FileNotFoundException, which the retry filter below
                    // lets through without retrying.
                    fs.Dispose();
                    throw new FileNotFoundException(
                        $"Remote file not found: {remotePath} ({status})");
                }
            }
            finally { _lock.Release(); }

            // ── Phase 2: stream bytes into the temp file in bounded chunks ───
            try
            {
                try
                {
                    int chunkSize = _readChunk;

                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();

                        byte[]? data = null;

                        await _lock.WaitAsync(ct);
                        try
                        {
                            EnsureConnected();
                            status = _fileStore!.ReadFile(out data, handle!, offset, chunkSize);
                        }
                        finally { _lock.Release(); }

                        // END_OF_FILE or an empty buffer both end the read. For a zero-length
                        // file, this returns an empty stream on the first pass.
                        if ((status == NTStatus.STATUS_END_OF_FILE ||
                             (data != null && data.Length == 0)))
                        {
                            // EOF reached — rewind and return the complete stream.
                            fs.Position = 0;
                            return fs;
                        }

                        if (status != NTStatus.STATUS_SUCCESS)
                            throw new IOException($"SMB read error: {status}");

                        if (data is null)
                            throw new IOException("SMB read returned null data unexpectedly.");

                        await fs.WriteAsync(data, 0, data.Length, ct);
                        // The temp file position and offset advance together, so a resumed read
                        // appends exactly where the remote read stopped.
                        offset += data.Length;
                        progress?.Report(data.Length);

                        // Resetting after every good chunk means maxRetries limits consecutive
                        // failures without progress. With maxRetries 5, the sixth failure in a row is
                        // rethrown, and each retry first waits 5 s.
                        attempt = 0; // reset per-chunk retry counter on success

                        // A chunk shorter than requested is taken as the end of the file, so no
                        // extra round trip is made to get END_OF_FILE.
                        if (data.Length < chunkSize)
                        {
                            // Short read — no more data available.
                            fs.Position = 0;
                            return fs;
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException
                                             and not FileNotFoundException)
                {
                    attempt++;
                    if (attempt > maxRetries)
                    {
                        fs.Dispose();
                        throw;
                    }
                }
            }
            finally
            {
                // ── Close the remote handle ──────────────────────────────────
                if (handle != null)
                {
                    // CancellationToken.None makes sure the remote handle is closed even when the
                    // read was cancelled.
                    await _lock.WaitAsync(CancellationToken.None);
                    try { _fileStore?.CloseFile(handle!); } catch { }
                    finally { _lock.Release(); }
                }
            }

            // Transient failure — reconnect and resume from the current offset
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            // A failed reconnect is swallowed here. On the next pass, EnsureConnected throws
            // NasConnectionException out of the method if the session is still down.
            try { await ConnectAsync(ct); } catch { }
        }
    }

    /// <summary>
    /// Reads all bytes from a stream asynchronously, preserving exact content.
    /// </summary>
    private static async Task<byte[]> ReadAllBytesAsync(Stream s, CancellationToken ct)
    {
        using var buf = new MemoryStream();
        await s.CopyToAsync(buf, ct);
        return buf.ToArray();
    }

    // ======================================================================
    // INasStorage - File write
    // ======================================================================

    /// <inheritdoc/>
    public async Task WriteFileAsync(
        string remotePath, Stream data,
        CancellationToken ct = default, IProgress<long>? progress = null)
    {
        long offset    = 0;
        // A retry resumes the source at the offset the server confirmed, not after the lost chunk.
        long sourceStart = data.CanSeek ? data.Position : 0;

        // Retry only applies to stream I/O failures, not the OperationCanceledException of the token.
        int maxRetries = 5;
        int attempt    = 0;

        // Allocate the read buffer once outside the retry loop.
        int writeChunk = _writeChunk > 0 ? _writeChunk : DefaultChunk;
        byte[] buffer = new byte[writeChunk];

        // Retry loop re-opens the network handle per iteration; handle is declared outside
        // the try so the inner finally can always close it even if an exception was thrown.
        while (true)
        {
            object? handle = null;

            // Phase 1: open — wrapped in _lock; the lock is released at the end of the block
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();
                string fullPath = VaultPath(remotePath);

                // Create parent directories
                string? parent = GetParentPath(fullPath);
                if (parent is not null)
                    await CreateDirectoryInternalAsync(parent, ct);

                // A first open (offset 0) truncates any existing file. A reopen after a failed
                // pass keeps the bytes already written, so the write resumes at the offset the
                // server confirmed.
                CreateDisposition disposition = offset == 0
                    ? CreateDisposition.FILE_OVERWRITE_IF
                    : CreateDisposition.FILE_OPEN_IF;

                NTStatus status = _fileStore!.CreateFile(
                    out handle, out _, fullPath,
                    AccessMask.GENERIC_WRITE,
                    FileAttributes.Normal, ShareAccess.None,
                    disposition, CreateOptions.FILE_NON_DIRECTORY_FILE,
                    securityContext: null);

                if (status != NTStatus.STATUS_SUCCESS)
                    throw new IOException($"Could not open remote file for writing: {status}");
            }
            finally { _lock.Release(); }

            // Phase 2: write chunks — wrapped in the retry loop so network errors trigger reconnect.
            try
            {
                if (data.CanSeek) data.Position = sourceStart + offset;
                int bytesRead;
                // For an empty source stream, no chunk is written, but the file has already been
                // created or truncated to zero length.
                while ((bytesRead = await data.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // A full buffer is sent without copying. A short final read is sliced into a
                    // new array so that only bytesRead bytes are written.
                    byte[] chunk = bytesRead == buffer.Length ? buffer : buffer[..bytesRead];

                    await _lock.WaitAsync(ct);
                    NTStatus status;
                    int bytesWritten;
                    try
                    {
                        EnsureConnected();
                        status = _fileStore!.WriteFile(out bytesWritten, handle!, offset, chunk);
                    }
                    finally { _lock.Release(); }

                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new IOException($"SMB write error at offset {offset}: {status}");

                    // The offset advances by the count the server reports, not by bytesRead.
                    offset += bytesWritten;
                    progress?.Report(bytesWritten);
                    // Like the read path, maxRetries counts consecutive failures only; any chunk
                    // that lands resets the count.
                    attempt = 0;
                }
                return; // success — fall through to finally-close below
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                attempt++;
                if (attempt > maxRetries)
                    throw;
            }
            finally
            {
                // Phase 3: paired close — always runs whether write succeeded or failed.
                // Uses a nested _lock to safely close the remote SMB handle.
                if (handle is not null)
                {
                    // CancellationToken.None makes sure the remote handle is closed even when the
                    // write was cancelled.
                    await _lock.WaitAsync(CancellationToken.None);
                    try { _fileStore?.CloseFile(handle!); } catch { } finally { _lock.Release(); }
                }
            }

            // Transient failure — wait then attempt a full reconnect + handle re-open.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            // A failed reconnect is swallowed. On the next pass, EnsureConnected throws
            // NasConnectionException before any retry counting happens.
            try { await ConnectAsync(ct); } catch { }
        }
    }

    /// <inheritdoc/>
    public async Task WriteFileBytesAsync(
        string remotePath, byte[] data,
        CancellationToken ct = default)
    {
        long offset    = 0;
        int  maxRetries = 5;
        int  attempt   = 0;

        while (true)
        {
            // Unlike WriteFileAsync, the lock is held across the open, every chunk and the close,
            // so no other call can run mid-write.
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();
                string fullPath = VaultPath(remotePath);

                string? parent = GetParentPath(fullPath);
                if (parent is not null)
                    await CreateDirectoryInternalAsync(parent, ct);

                // Same resume rule: offset 0 truncates, and a retry reopens without truncating and
                // carries on from the confirmed offset.
                CreateDisposition disposition = offset == 0
                    ? CreateDisposition.FILE_OVERWRITE_IF
                    : CreateDisposition.FILE_OPEN_IF;

                NTStatus status = _fileStore!.CreateFile(
                    out var handle, out _,
                    fullPath,
                    AccessMask.GENERIC_WRITE,
                    FileAttributes.Normal,
                    ShareAccess.None,
                    disposition,
                    CreateOptions.FILE_NON_DIRECTORY_FILE,
                    securityContext: null);

                if (status != NTStatus.STATUS_SUCCESS)
                    throw new IOException($"Could not open remote file for writing: {status}");

                try
                {
                    int chunkSize = _writeChunk;
                    // An empty array skips the loop and leaves an empty remote file.
                    while (offset < data.Length)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The casts to int cannot overflow because offset stays below data.Length,
                        // which is itself an int.
                        int remaining  = data.Length - (int)offset;
                        // For example, 200,000 bytes with a 65,536-byte chunk go out as 65,536 +
                        // 65,536 + 65,536 + 3,392.
                        int thisChunk  = Math.Min(chunkSize, remaining);

                        status = _fileStore!.WriteFile(
                            out var bw, handle,
                            offset,
                            data[(int)offset..((int)offset + thisChunk)]);

                        if (status != NTStatus.STATUS_SUCCESS)
                            throw new IOException($"SMB write error at offset {offset}: {status}");

                        offset += bw;
                        // A successful chunk resets the count, so only failures in a row count
                        // toward the limit.
                        attempt = 0;
                    }
                    break;
                }
                finally
                {
                    // Close errors are swallowed so they cannot replace the write's own result or
                    // exception.
                    try { _fileStore!.CloseFile(handle); } catch { }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                attempt++;
                if (attempt > maxRetries) throw;
            }
            finally { _lock.Release(); }

            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            // This runs after _lock is released, because ConnectAsync waits on the same lock. Here
            // a failed reconnect is counted as an attempt on the next pass.
            try { await ConnectAsync(ct); } catch { }
        }
    }

    /// <inheritdoc/>
    public async Task RenameFileAsync(string oldPath, string newPath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();

            string fullOldPath = VaultPath(oldPath);
            string fullNewPath = VaultPath(newPath);

            // Ensure parent directory of new path exists if moving
            string? parent = GetParentPath(fullNewPath);
            if (parent is not null)
                await CreateDirectoryInternalAsync(parent, ct);

            // Open the file with read, write and delete access, then rename it
            // via SetFileInformation with FileRenameInformation
            NTStatus status = _fileStore!.CreateFile(
                out var handle, out _,
                fullOldPath,
                AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.DELETE,
                FileAttributes.Normal,
                ShareAccess.None,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE,
                securityContext: null);

            if (status != NTStatus.STATUS_SUCCESS)
                throw new IOException($"Could not open file to rename: {oldPath} ({status})");

            try
            {
                // ReplaceIfExists overwrites any file already at the destination. FileName is the
                // full path from the share root, with RootDirectory 0.
                var info = new FileRenameInformationType2
                {
                    ReplaceIfExists = true,
                    RootDirectory = 0,
                    FileName = fullNewPath
                };

                // The rename goes through the open handle, which is why the file is opened with
                // DELETE access and no sharing.
                status = _fileStore.SetFileInformation(handle, info);
                if (status != NTStatus.STATUS_SUCCESS)
                    throw new IOException($"Rename failed from {oldPath} to {newPath} ({status})");
            }
            finally
            {
                _fileStore.CloseFile(handle);
            }
        }
        finally { _lock.Release(); }
    }

    // ======================================================================
    // INasStorage - File delete
    // ======================================================================

    /// <inheritdoc/>
    public async Task DeleteFileAsync(string remotePath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();
            DeleteFileInternal(remotePath);
        }
        finally { _lock.Release(); }
    }

    /// <summary>Deletes a remote file; the caller must hold <see cref="_lock"/>.</summary>
    private void DeleteFileInternal(string remotePath)
    {
        string fullPath = VaultPath(remotePath);

        // FILE_DELETE_ON_CLOSE defers the removal until the handle is closed below. The caller
        // must hold _lock.
        NTStatus status = _fileStore!.CreateFile(
            out var handle, out _,
            fullPath, AccessMask.DELETE,
            FileAttributes.Normal, ShareAccess.None,
            CreateDisposition.FILE_OPEN,
            CreateOptions.FILE_DELETE_ON_CLOSE | CreateOptions.FILE_NON_DIRECTORY_FILE,
            securityContext: null);

        // If it doesn't exist already, that's fine
        if (status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND) return;
        // Only a missing file name is tolerated. A missing parent folder or a sharing conflict
        // throws.
        if (status != NTStatus.STATUS_SUCCESS)
            throw new IOException($"Could not delete remote file '{remotePath}': {status}");

        _fileStore.CloseFile(handle);
    }

    // ======================================================================
    // INasStorage - File existence + size
    // ======================================================================

    /// <inheritdoc/>
    public async Task<bool> FileExistsAsync(string remotePath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();
            NTStatus status = _fileStore!.CreateFile(
                out var handle, out _,
                VaultPath(remotePath),
                AccessMask.GENERIC_READ,
                FileAttributes.Normal,
                ShareAccess.Read,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE,
                securityContext: null);

            // Any open failure counts as absent, including a sharing conflict with a writer that
            // holds the file with ShareAccess.None between chunks.
            if (status == NTStatus.STATUS_SUCCESS)
                _fileStore.CloseFile(handle);

            return status == NTStatus.STATUS_SUCCESS;
        }
        finally { _lock.Release(); }
    }

    /// <inheritdoc/>
    public async Task<long> GetFileSizeAsync(string remotePath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();
            NTStatus status = _fileStore!.CreateFile(
                out var handle, out _,
                VaultPath(remotePath),
                AccessMask.GENERIC_READ,
                FileAttributes.Normal,
                ShareAccess.Read,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE,
                securityContext: null);

            // -1 stands for a file that could not be opened or whose size could not be read.
            // EndOfFile is the logical size in bytes.
            if (status != NTStatus.STATUS_SUCCESS) return -1;

            try
            {
                var infoStatus = _fileStore.GetFileInformation(
                    out var info, handle, FileInformationClass.FileStandardInformation);

                return (infoStatus == NTStatus.STATUS_SUCCESS && info is FileStandardInformation fsi)
                    ? fsi.EndOfFile : -1L;
            }
            finally { _fileStore.CloseFile(handle); }
        }
        finally { _lock.Release(); }
    }

    // ======================================================================
    // Directory operations
    // ======================================================================

    /// <inheritdoc/>
    public async Task CreateDirectoryAsync(string remotePath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try { EnsureConnected(); await CreateDirectoryInternalAsync(VaultPath(remotePath), ct); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Recursively creates directories under a full SMB path.
    /// Ensures parents exist by recursively walking up the tree.
    /// </summary>
    private async Task CreateDirectoryInternalAsync(string fullPath, CancellationToken ct)
    {
        // Walk up to root first, creating each level.
        string? parent = GetParentPath(fullPath);
        // Parents are created first, top down, and the recursion stops at a segment that has no
        // parent. The caller must hold _lock.
        if (!string.IsNullOrEmpty(parent))
            await CreateDirectoryInternalAsync(parent, ct);

        NTStatus status = _fileStore!.CreateFile(
            out var handle, out _,
            fullPath, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE,
            FileAttributes.Directory,
            ShareAccess.Read | ShareAccess.Write,
            CreateDisposition.FILE_OPEN_IF,
            CreateOptions.FILE_DIRECTORY_FILE,       // explicitly request directory
            securityContext: null);

        // FILE_OPEN_IF succeeds whether the directory is new or already there. A failure is not
        // reported here; it surfaces when the leaf file is opened.
        if (status == NTStatus.STATUS_SUCCESS)
            _fileStore!.CloseFile(handle);
        // Other failures are ignored here; the CreateFile on leaf file ops will catch them.
    }

    /// <inheritdoc/>
    public async Task DeleteDirectoryAsync(string remotePath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();
            // Only files are listed and deleted, and subdirectories are not descended into. A
            // directory that still holds one, or that cannot be opened or removed, throws; a
            // missing one is not an error.
            var entries = await ListEntriesInternalAsync(VaultPath(remotePath), dirsOnly: false);
            foreach (var file in entries)
                DeleteFileInternal($"{remotePath}/{file}");
            // The server may close a directory that is not empty without removing it, so one that
            // still holds a directory is refused here.
            if ((await ListEntriesInternalAsync(VaultPath(remotePath), dirsOnly: true)).Count > 0)
                throw new IOException($"Could not delete remote directory '{remotePath}': it holds directories.");

            NTStatus status = _fileStore!.CreateFile(
                out var handle, out _,
                VaultPath(remotePath), AccessMask.DELETE,
                FileAttributes.Directory, ShareAccess.None,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_DELETE_ON_CLOSE,
                securityContext: null);

            if (status == NTStatus.STATUS_SUCCESS)
                status = _fileStore.CloseFile(handle);
            if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_OBJECT_NAME_NOT_FOUND)
                throw new IOException($"Could not delete remote directory '{remotePath}': {status}");
        }
        finally { _lock.Release(); }
    }

    /// <inheritdoc/>
    public async Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();

            NTStatus status = _fileStore!.CreateFile(
                out var handle, out _,
                VaultPath(remotePath),
                AccessMask.GENERIC_READ,
                FileAttributes.Directory,
                ShareAccess.Read | ShareAccess.Write,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE,
                securityContext: null);

            // STATUS_SUCCESS means the directory exists.
            // Any failure is treated as non-existent.
            if (status == NTStatus.STATUS_SUCCESS)
                _fileStore.CloseFile(handle);

            return status == NTStatus.STATUS_SUCCESS;
        }
        finally { _lock.Release(); }
    }

    // ======================================================================
    // Directory contents
    // ======================================================================

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> ListFilesAsync(
        string remotePath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();
            return await ListEntriesInternalAsync(VaultPath(remotePath), dirsOnly: false);
        }
        finally { _lock.Release(); }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> ListDirectoriesAsync(
        string remotePath, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();
            return await ListEntriesInternalAsync(VaultPath(remotePath), dirsOnly: true);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// This runs synchronously and wraps its result in a completed task. The caller must hold
    /// _lock.
    /// </summary>
    private Task<IReadOnlyList<string>> ListEntriesInternalAsync(string fullPath, bool dirsOnly)
    {
        NTStatus status = _fileStore!.CreateFile(
            out var handle, out _,
            fullPath, AccessMask.GENERIC_READ,
            FileAttributes.Directory,
            ShareAccess.Read | ShareAccess.Write,
            CreateDisposition.FILE_OPEN,
            CreateOptions.FILE_DIRECTORY_FILE,
            securityContext: null);

        // A directory that cannot be opened gives an empty list, the same result as an empty
        // directory.
        if (status != NTStatus.STATUS_SUCCESS)
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        var result = new List<string>();
        try
        {
            status = _fileStore.QueryDirectory(
                out var queryResult,
                handle,
                "*",
                FileInformationClass.FileDirectoryInformation);

            // SMB2 QueryDirectory ends a complete listing with STATUS_NO_MORE_FILES.
            if ((status == NTStatus.STATUS_SUCCESS || status == NTStatus.STATUS_NO_MORE_FILES)
                && queryResult is not null)
            {
                // Cast to FileDirectoryInformation which has FileName + FileAttributes
                foreach (var raw in queryResult.OfType<FileDirectoryInformation>())
                {
                    // The "." and ".." entries are dropped so that only real children are
                    // returned.
                    if (raw.FileName is "." or "..") continue;
                    bool isDir = raw.FileAttributes.HasFlag(FileAttributes.Directory);
                    // dirsOnly selects directories when true and non-directories when false, never
                    // both.
                    if (isDir == dirsOnly)
                        result.Add(raw.FileName);
                }
            }
        }
        finally { _fileStore.CloseFile(handle); }

        return Task.FromResult<IReadOnlyList<string>>(result);
    }

    // ======================================================================
    // Storage quota
    // ======================================================================

    /// <inheritdoc/>
    public async Task<(long Free, long Total)> GetStorageInfoAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            EnsureConnected();
            NTStatus status = _fileStore!.GetFileSystemInformation(
                out var info,
                FileSystemInformationClass.FileFsSizeInformation);

            if (status == NTStatus.STATUS_SUCCESS &&
                info is FileFsSizeInformation fsi)
            {
                // This is the size of one allocation unit: 512 bytes per sector × 8 sectors =
                // 4,096. With 1,000,000 units that gives 4,096,000,000 bytes.
                long bytesPerAllocationUnit = fsi.BytesPerSector * fsi.SectorsPerAllocationUnit;
                long total  = fsi.TotalAllocationUnits * bytesPerAllocationUnit;
                long free   = fsi.AvailableAllocationUnits * bytesPerAllocationUnit;
                return (free, total);
            }
            // (-1, -1) means the share did not report its size.
            return (-1, -1);
        }
        finally { _lock.Release(); }
    }

    // ======================================================================
    // Helpers
    // ======================================================================

    /// <summary>
    /// Builds the full SMB path by prepending the vault root.
    /// SMB paths use backslash separators.
    /// </summary>
    private string VaultPath(string relativePath)
    {
        // Forward slashes become backslashes and leading slashes are dropped. With root "vault",
        // "/docs/a.bin" becomes "vault\docs\a.bin" and "" becomes "vault"; with no root,
        // "docs/a.bin" becomes "docs\a.bin".
        relativePath = relativePath.TrimStart('/').Replace('/', '\\');
        return string.IsNullOrEmpty(_vaultRoot)
            ? relativePath
            : $@"{_vaultRoot}\{relativePath}".TrimEnd('\\');
    }

    /// <summary>Extracts the parent directory from an SMB backslash path.</summary>
    private static string? GetParentPath(string fullPath)
    {
        // The result is the text before the last backslash: "vault\docs\a.bin" gives "vault\docs".
        // A name with no separator, or with only a leading one, gives null, so nothing above it is
        // created.
        int sep = fullPath.LastIndexOf('\\');
        return sep <= 0 ? null : fullPath[..sep];
    }

    private void EnsureConnected()
    {
        if (!IsConnected)
            throw new NasConnectionException(
                "Not connected to NAS. Call ConnectAsync first.");
    }

    /// <summary>
    /// Executes an action with up to <see cref="MaxRetries"/> retries on
    /// <see cref="NasConnectionException"/>, with <see cref="RetryDelay"/> between attempts.
    /// Reconnects before each retry if the connection was dropped.
    /// </summary>
    private async Task<T> RetryAsync<T>(Func<Task<T>> action)
    {
        int attempt = 1;
        while (true)
        {
            try
            {
                return await action();
            }
            catch (NasConnectionException) when (attempt < MaxRetries)
            {
                await Task.Delay(RetryDelay);
                await ConnectAsync();
                attempt++;
            }
        }
    }

    /// <summary>Void variant of RetryAsync.</summary>
    private async Task RetryAsync(Func<Task<bool>> action)
    {
        await RetryAsync<bool>(action);
    }

    /// <summary>
    /// Resolves a host name or IP string to an <see cref="IPAddress"/>.
    /// Accepts both IP addresses ("192.168.1.110") and hostnames ("nas.local").
    /// </summary>
    private static async Task<IPAddress> ResolveHostAsync(string host, CancellationToken ct = default)
    {
        // Try to parse as an IP address first (most common case: static LAN IP).
        if (IPAddress.TryParse(host, out var ip))
            return ip;

        // Otherwise resolve the hostname to its IPv4 or IPv6 address.
        var candidates = await Dns.GetHostAddressesAsync(host, ct);

        // Prefer IPv4 — most SMB NAS devices are IPv4 only.
        var chosen = candidates.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                  ?? candidates.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);

        // An empty resolution result is reported as a connection failure. IPv4 addresses are
        // preferred over IPv6.
        return chosen ?? throw new NasConnectionException(
            $"Could not resolve host '{host}' to any IP address.");
    }

    // -- Dispose ---------------------------------------------------------------

    public void Dispose()
    {
        // Repeated calls do nothing. After the first call, _lock is disposed, so any later wait on
        // it throws ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _lock.Dispose();
        try { _client?.Disconnect(); } catch { }
    }
}
