/*
 * Stores and fetches vault files on a remote SMB share through SMBLibrary, mapping each
 * vault-relative path under a configured root folder on that share. ConnectAsync must run first:
 * it resolves the host, logs in, connects the share, sizes read and write chunks from the server's
 * limits and creates the vault root. Every public method that talks to the server, apart from
 * Dispose, holds one semaphore around its SMB work, and the private helpers assume their caller
 * already holds it. Whole-file reads and writes move data in chunks; on failure they wait, try to
 * reconnect and resume from the last good offset. The other calls report failure by exception or
 * by a -1, false or empty result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SMBLibrary;
using SMBLibrary.Client;

namespace EvlaVio.Core.Storage
{
    /// <summary>
    /// SMB/CIFS implementation of INasStorage using SMBLibrary (pure managed .NET, no external binaries).
    /// </summary>
    public sealed class SmbStorage : INasStorage, IDisposable
    {
        /// <summary>
        /// Connection settings are fixed at construction and read again on every connect, so a
        /// reconnect after a drop uses the same host, share and credentials.
        /// </summary>
        private readonly string _host;
        private readonly string _shareName;
        private readonly string _vaultRoot;
        private readonly string _domain;
        private readonly string _username;
        private readonly string _password;
        private readonly int    _port;

        /// <summary>
        /// Set together by ConnectAsync and cleared together by DisconnectAsync; the public methods
        /// reach _fileStore only after EnsureConnected has passed.
        /// </summary>
        private SMB2Client?  _client;
        private ISMBFileStore? _fileStore;
        private bool           _disposed;

        private const int DefaultChunk = 64 * 1024;   // 64 KB fallback
        private const int MaxChunkCap  = 1024 * 1024; // 1 MB maximum
        /// <summary>
        /// MaxRetries and RetryDelay drive only RetryAsync; the read and write loops keep their own
        /// count of five retries and their own five-second wait.
        /// </summary>
        private const int MaxRetries   = 3;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Reflects the client's socket state, so it turns false on its own when the connection
        /// drops, and is false whenever no client exists.
        /// </summary>
        public bool IsConnected => _client?.IsConnected ?? false;

        // Desktop wants to read Vault A, Tablet is reading Vault B at the exact same time
        // They both clone the same _client socket and the SMB payloads corrupt each other!
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Start at the fallback size and are recomputed on every successful connect; each read or
        /// write loop copies the value once after opening its handle.
        /// </summary>
        private int _writeChunk = DefaultChunk;
        private int _readChunk  = DefaultChunk;

        public SmbStorage(
            string host,
            string shareName,
            string vaultRoot,
            string username,
            string password,
            string domain = "WORKGROUP",
            int port = 445)
        {
            _host      = host      ?? throw new ArgumentNullException(nameof(host));
            _shareName = shareName ?? throw new ArgumentNullException(nameof(shareName));
            // Trailing '/' characters are trimmed and inner ones become '\\'. A null root becomes
            // "", which maps paths straight to the share root.
            _vaultRoot = vaultRoot?.TrimEnd('/').Replace('/', '\\') ?? "";
            _username  = username  ?? throw new ArgumentNullException(nameof(username));
            _password  = password  ?? throw new ArgumentNullException(nameof(password));
            _domain    = domain;
            _port      = port;
        }

        // ---------------------------------------------------------------- connection

        public async Task ConnectAsync(CancellationToken ct = default)
        {
            // Takes the same lock as the file operations so a connect never overlaps an SMB
            // request; SemaphoreSlim is not reentrant, so this must not be called while the lock
            // is already held, and the retry loops release it before reconnecting.
            await _lock.WaitAsync(ct);
            try
            {
                // A live socket makes the call a no-op, so the retry loops can call it after any
                // failure without tearing down a connection that is still up.
                if (IsConnected)
                    return;

                // A fresh client replaces any earlier one, which is how the retry loops rebuild a
                // dropped session.
                _client = new SMB2Client();

                // Resolve host — SMBLibrary requires an IPAddress, not a DNS name.
                // Try direct parse first (fast path for IP addresses).
                var ipAddress = ResolveHost(_host);

                bool success = _client.Connect(ipAddress, SMBTransportType.DirectTCPTransport);
                if (!success)
                    throw new NasConnectionException($"Could not establish TCP connection to {_host}:{_port}.");

                NTStatus loginStatus = _client.Login(_domain, _username, _password);
                if (loginStatus != NTStatus.STATUS_SUCCESS)
                    throw new NasConnectionException(
                        $"SMB authentication failed for user '{_domain}\\{_username}'. Status: {loginStatus}");

                // The file store is bound to this one share; every path handed to it afterwards is
                // relative to the share root.
                _fileStore = _client.TreeConnect(_shareName, out NTStatus treeStatus);
                if (treeStatus != NTStatus.STATUS_SUCCESS)
                    throw new NasConnectionException(
                        $"Could not connect to share '\\\\{_host}\\{_shareName}'. Status: {treeStatus}");

                // A negotiated limit is capped at 1 MB, so a server offering 8,388,608 bytes gives
                // a 1,048,576-byte chunk, one offering 65,536 keeps 65,536, and a reported 0 falls
                // back to 64 KB.
                uint negotiated = _client.MaxWriteSize;
                _writeChunk = negotiated > 0 ? (int)Math.Min(negotiated, MaxChunkCap) : DefaultChunk;

                negotiated = _client.MaxReadSize;
                _readChunk = negotiated > 0 ? (int)Math.Min(negotiated, MaxChunkCap) : DefaultChunk;

                // Ensure vault root exists
                await CreateDirectoryInternalAsync(VaultPath(""), ct);
            }
            catch
            {
                // A failed login or share connect leaves no half-open session for the early return.
                try { _client?.Disconnect(); } catch { }
                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Clearing the fields last makes IsConnected false afterwards, so later operations fail in
        /// EnsureConnected until ConnectAsync runs again.
        /// </summary>
        public async Task DisconnectAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            { 
                _fileStore = null;
                // Errors from logoff and disconnect are swallowed so the client is always
                // released, even when the session is already gone.
                try { _client?.Logoff(); } catch { }
                try { _client?.Disconnect(); } catch { }
                _client = null;
            }
            finally
            {
                _lock.Release();
            }
        }

        // ---------------------------------------------------------------- file read

        public async Task<byte[]> ReadFileBytesAsync(string remotePath, CancellationToken ct = default)
        {
            // Inherits the chunking and retry behaviour of ReadFileAsync, then copies the buffered
            // content into a single array.
            await using var stream = await ReadFileAsync(remotePath, ct);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, ct);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the whole remote file into memory and returns it rewound to the start. Across
        /// retries the buffer and offset are kept, so a reconnect resumes the read where the last
        /// good chunk ended instead of starting over.
        /// </summary>
        public async Task<Stream> ReadFileAsync(string remotePath, CancellationToken ct = default)
        {
            var ms = new MemoryStream();
            long offset = 0;

            // The counter tracks consecutive failures: it resets after every chunk that arrives,
            // so a read gives up only after six failed attempts in a row at the same position.
            int maxRetries = 5;
            int attempt = 0;

            while (true)
            {
                // The lock is taken per attempt and released before the delay, so other callers
                // and the reconnect can run between attempts.
                await _lock.WaitAsync(ct);
                try
                {
                    EnsureConnected();
                    string fullPath = VaultPath(remotePath);

                    // ShareAccess.Read lets other clients keep reading the file while this handle
                    // is open.
                    NTStatus status = _fileStore!.CreateFile(
                        out object fileHandle, out _,
                        fullPath,
                        AccessMask.GENERIC_READ,
                        SMBLibrary.FileAttributes.Normal,
                        ShareAccess.Read,
                        CreateDisposition.FILE_OPEN,
                        CreateOptions.FILE_NON_DIRECTORY_FILE,
                        null);

                    // Any open failure, including access denied, is reported as
                    // FileNotFoundException, which the retry filter lets through at once.
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new FileNotFoundException($"Remote file not found: {remotePath} ({status})");

                    try
                    {
                        int requestBytes = _readChunk;
                        while (true)
                        {
                            // Cancellation is checked before each chunk and escapes the retry
                            // filter, so it ends the read immediately.
                            ct.ThrowIfCancellationRequested();

                            status = _fileStore.ReadFile(out byte[] data, fileHandle, offset, requestBytes);

                            // End of file is recognised either by status or by an empty buffer; a
                            // file whose size is an exact multiple of the chunk ends this way,
                            // e.g. 128 KB at 64 KB per chunk takes two full reads and a third that
                            // hits END_OF_FILE.
                            if (status == NTStatus.STATUS_END_OF_FILE || (data != null && data.Length == 0))
                            {
                                ms.Position = 0;
                                return ms;
                            }

                            if (status != NTStatus.STATUS_SUCCESS)
                                throw new IOException($"SMB read error: {status}");

                            if (data == null)
                                throw new IOException("SMB read returned null data unexpectedly.");

                            ms.Write(data, 0, data.Length);
                            offset += data.Length;
                            attempt = 0;

                            // A short chunk is taken as the last one: a 150 KB file read in 64 KB
                            // chunks returns after reads of 64, 64 and 22 KB, without a fourth
                            // request.
                            if (data.Length < requestBytes)
                            {
                                ms.Position = 0;
                                return ms;
                            }
                        }
                    }
                    finally
                    {
                        // The handle is closed on every exit from the loop, including a return or
                        // a failure, so a retry always reopens the file.
                        try { _fileStore.CloseFile(fileHandle); } catch { }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException && ex is not FileNotFoundException)
                {
                    // Once more than five consecutive attempts have failed, the last exception is
                    // rethrown to the caller.
                    attempt++;
                    if (attempt > maxRetries) throw;
                }
                finally
                {
                    _lock.Release();
                }

                // A cancellation during this wait throws out of the method.
                await Task.Delay(5000, ct);
                // A failed reconnect is ignored here; the next attempt then fails in
                // EnsureConnected and counts towards the retry limit.
                try { await ConnectAsync(ct); } catch { }
            }
        }

        // ---------------------------------------------------------------- file write

        public async Task WriteFileAsync(string remotePath, Stream data, CancellationToken ct = default)
        {
            // MemoryStream.ToArray copies the full buffer whatever its Position, while any other
            // stream is read from its current position to its end.
            byte[] bytes = data is MemoryStream ms ? ms.ToArray() : await ReadAllBytesAsync(data, ct);
            await WriteFileBytesAsync(remotePath, bytes, ct);
        }

        private static async Task<byte[]> ReadAllBytesAsync(Stream s, CancellationToken ct)
        {
            using var buf = new MemoryStream();
            await s.CopyToAsync(buf, ct);
            return buf.ToArray();
        }

        /// <summary>
        /// Writes the whole array in chunks, creating missing parent folders first. A failure
        /// releases the lock, waits, tries to reconnect and resumes at the last confirmed offset,
        /// so bytes already on the server are not sent again.
        /// </summary>
        public async Task WriteFileBytesAsync(string remotePath, byte[] data, CancellationToken ct = default)
        {
            long offset = 0;
            int maxRetries = 5;
            int attempt = 0;

            while (true)
            {
                await _lock.WaitAsync(ct);
                try
                {
                    EnsureConnected();
                    string fullPath = VaultPath(remotePath);

                    // Parent folders are recreated on each attempt; opening existing ones is
                    // harmless because they are opened rather than created.
                    string? parentPath = GetParentPath(fullPath);
                    if (parentPath != null)
                        await CreateDirectoryInternalAsync(parentPath, ct);

                    // Only the first open truncates: a 3 MB write at 1 MB chunks that fails after
                    // two chunks reopens with FILE_OPEN_IF at offset 2 MB, keeping the first 2 MB
                    // and sending only the last chunk. An empty array skips the loop and leaves a
                    // zero-length file.
                    CreateDisposition disposition = offset == 0
                        ? CreateDisposition.FILE_OVERWRITE_IF
                        : CreateDisposition.FILE_OPEN_IF;

                    // ShareAccess.None keeps other handles off the file while it is partly
                    // written.
                    NTStatus status = _fileStore!.CreateFile(
                        out object fileHandle, out _,
                        fullPath,
                        AccessMask.GENERIC_WRITE,
                        SMBLibrary.FileAttributes.Normal,
                        ShareAccess.None,
                        disposition,
                        CreateOptions.FILE_NON_DIRECTORY_FILE,
                        null);

                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new IOException($"Could not open remote file for writing: {status}");

                    try
                    {
                        int chunkSize = _writeChunk;
                        while (offset < data.Length)
                        {
                            ct.ThrowIfCancellationRequested();
                            // The final chunk is trimmed to what remains, e.g. 2,500,000 bytes at
                            // 1,048,576 per chunk gives chunks of 1,048,576, 1,048,576 and 402,848
                            // bytes.
                            int thisChunk = (int)Math.Min(chunkSize, data.Length - offset);
                            status = _fileStore.WriteFile(
                                out int bytesWritten,
                                fileHandle,
                                offset,
                                data[(int)offset..(int)(offset + thisChunk)]);

                            if (status != NTStatus.STATUS_SUCCESS)
                                throw new IOException($"SMB write error at offset {offset}: {status}");

                            // The offset advances by the count the server confirms, so a partial
                            // write makes the next pass send the remainder.
                            offset += bytesWritten;
                            attempt = 0;
                        }
                        
                        // Leaving the loop skips the delay and reconnect below; the inner finally
                        // still closes the handle and the outer one releases the lock.
                        break; // Success
                    }
                    finally
                    {
                        try { _fileStore.CloseFile(fileHandle); } catch { }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any exception other than cancellation, including a failed open, counts as a
                    // failed attempt; after more than five in a row it propagates.
                    attempt++;
                    if (attempt > maxRetries) throw;
                }
                finally
                {
                    _lock.Release();
                }

                await Task.Delay(5000, ct);
                try { await ConnectAsync(ct); } catch { }
            }
        }

        /// <summary>
        /// Renames or moves a file within the share, creating the target's parent folders first and
        /// replacing any file already at the target.
        /// </summary>
        public async Task RenameFileAsync(string oldPath, string newPath, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();
                string fullOldPath = VaultPath(oldPath);
                string fullNewPath = VaultPath(newPath);

                string? parentPath = GetParentPath(fullNewPath);
                if (parentPath != null)
                    await CreateDirectoryInternalAsync(parentPath, ct);

            // DELETE access is needed on the handle for the rename request to be accepted.
            NTStatus status = _fileStore!.CreateFile(
                out object fileHandle, out _,
                fullOldPath,
                AccessMask.DELETE | AccessMask.GENERIC_WRITE | AccessMask.GENERIC_READ,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.None,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE,
                null);

            if (status != NTStatus.STATUS_SUCCESS)
                throw new IOException($"Could not open file to rename: {oldPath} ({status})");

            try
            {
                // With RootDirectory 0 the new name is a full path from the share root, which is
                // why the mapped path including the vault root is passed.
                var info = new FileRenameInformationType2
                {
                    ReplaceIfExists = true,
                    RootDirectory = 0,
                    FileName = fullNewPath
                };
                status = _fileStore.SetFileInformation(fileHandle, info);
                if (status != NTStatus.STATUS_SUCCESS)
                    throw new IOException($"Rename failed from {oldPath} to {newPath} ({status})");
            }
            finally
            {
                _fileStore.CloseFile(fileHandle);
            }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Deleting a file that does not exist succeeds, so callers can repeat the call.
        /// </summary>
        public async Task DeleteFileAsync(string remotePath, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();
                string fullPath = VaultPath(remotePath);

            // With FILE_DELETE_ON_CLOSE the server removes the file when this handle is closed
            // below, so the close completes the delete.
            NTStatus status = _fileStore!.CreateFile(
                out object fileHandle, out _,
                fullPath,
                AccessMask.DELETE,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.None,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DELETE_ON_CLOSE | CreateOptions.FILE_NON_DIRECTORY_FILE,
                null);

            // Treat non-existence as success (idempotent delete)
            if (status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND)
                return;

            if (status != NTStatus.STATUS_SUCCESS)
                throw new IOException($"Could not delete remote file '{remotePath}': {status}");

            _fileStore.CloseFile(fileHandle);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Any failing open, whatever its cause, gives false; FILE_NON_DIRECTORY_FILE keeps a
        /// folder at the path from counting as a file.
        /// </summary>
        public async Task<bool> FileExistsAsync(string remotePath, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();

            NTStatus status = _fileStore!.CreateFile(
                out object fileHandle, out _,
                VaultPath(remotePath),
                AccessMask.GENERIC_READ,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.Read,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE,
                null);

            if (status == NTStatus.STATUS_SUCCESS)
                _fileStore.CloseFile(fileHandle);

            return status == NTStatus.STATUS_SUCCESS;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Returns the file length in bytes from EndOfFile, or -1 when the file cannot be opened or
        /// its standard information cannot be read.
        /// </summary>
        public async Task<long> GetFileSizeAsync(string remotePath, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();

            NTStatus status = _fileStore!.CreateFile(
                out object fileHandle, out _,
                VaultPath(remotePath),
                AccessMask.GENERIC_READ,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.Read,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE,
                null);

            if (status != NTStatus.STATUS_SUCCESS)
                return -1;

            try
            {
                status = _fileStore.GetFileInformation(out FileInformation info, fileHandle,
                    FileInformationClass.FileStandardInformation);

                if (status == NTStatus.STATUS_SUCCESS &&
                    info is FileStandardInformation stdInfo)
                    return stdInfo.EndOfFile;

                return -1;
            }
            finally
            {
                _fileStore.CloseFile(fileHandle);
            }
            }
            finally
            {
                _lock.Release();
            }
        }

        // ---------------------------------------------------------------- directory

        public async Task CreateDirectoryAsync(string remotePath, CancellationToken ct = default)
        {
            // The public wrapper adds the lock, the connection check and the vault-root mapping
            // around the recursive helper.
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();
                await CreateDirectoryInternalAsync(VaultPath(remotePath), ct);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Requires the lock to be held and a full share path. It recurses to the top first and
        /// then creates each level downward: for "Vaults\Main\docs" it opens or creates "Vaults",
        /// then "Vaults\Main", then "Vaults\Main\docs".
        /// </summary>
        private async Task CreateDirectoryInternalAsync(string fullPath, CancellationToken ct)
        {
            // A path with no backslash, or one starting with its only backslash, has no parent and
            // ends the recursion.
            string? parent = GetParentPath(fullPath);
            if (!string.IsNullOrEmpty(parent))
                await CreateDirectoryInternalAsync(parent, ct);

            // FILE_OPEN_IF opens a folder that already exists instead of failing, so the call can
            // be repeated on existing paths.
            var status = _fileStore!.CreateFile(
                out object dirHandle, out _,
                fullPath,
                AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE,
                SMBLibrary.FileAttributes.Directory,
                ShareAccess.Read | ShareAccess.Write,
                CreateDisposition.FILE_OPEN_IF,
                CreateOptions.FILE_DIRECTORY_FILE,
                null);

            // The status decides only whether there is a handle to close; a failure is not raised
            // here.
            if (status == NTStatus.STATUS_SUCCESS)
                _fileStore.CloseFile(dirHandle);
        }

        /// <summary>
        /// Deletes the files directly inside the folder and then the folder itself; it does not
        /// descend into subfolders and refuses a folder that still contains any.
        /// </summary>
        public async Task DeleteDirectoryAsync(string remotePath, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();
                // With dirsOnly false the listing holds only non-directory entries, so only files
                // are deleted in this loop.
                var entries = await ListEntriesInternalAsync(VaultPath(remotePath), dirsOnly: false);
                foreach (var entry in entries)
                {
                    NTStatus fileStatus = _fileStore!.CreateFile(
                        out object fileHandle, out _,
                        VaultPath($"{remotePath}/{entry}"),
                        AccessMask.DELETE,
                        SMBLibrary.FileAttributes.Normal,
                        ShareAccess.None,
                        CreateDisposition.FILE_OPEN,
                        CreateOptions.FILE_DELETE_ON_CLOSE | CreateOptions.FILE_NON_DIRECTORY_FILE,
                        null);

                    // A file that vanished between listing and deleting is skipped; any other
                    // failure stops the whole delete with that file's name.
                    if (fileStatus == NTStatus.STATUS_SUCCESS)
                        _fileStore.CloseFile(fileHandle);
                    else if (fileStatus != NTStatus.STATUS_OBJECT_NAME_NOT_FOUND)
                        throw new IOException($"Could not delete remote file '{remotePath}/{entry}': {fileStatus}");
                }
                // The server may close a folder that is not empty without removing it, so one
                // that still holds a folder is refused here.
                if ((await ListEntriesInternalAsync(VaultPath(remotePath), dirsOnly: true)).Count > 0)
                    throw new IOException($"Could not delete remote directory '{remotePath}': it holds directories.");

            // The directory is removed when its delete-on-close handle is closed. A failure status
            // other than a missing directory is reported to the caller.
            var status = _fileStore!.CreateFile(
                out object dirHandle, out _,
                VaultPath(remotePath),
                AccessMask.DELETE,
                SMBLibrary.FileAttributes.Directory,
                ShareAccess.None,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_DELETE_ON_CLOSE,
                null);

            if (status == NTStatus.STATUS_SUCCESS)
                status = _fileStore.CloseFile(dirHandle);
            if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_OBJECT_NAME_NOT_FOUND)
                throw new IOException($"Could not delete remote directory '{remotePath}': {status}");
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// FILE_DIRECTORY_FILE makes the open fail when the path is a plain file, so only a folder
        /// gives true; every other failing status also gives false.
        /// </summary>
        public async Task<bool> DirectoryExistsAsync(string remotePath, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();

            var status = _fileStore!.CreateFile(
                out object dirHandle, out _,
                VaultPath(remotePath),
                AccessMask.GENERIC_READ,
                SMBLibrary.FileAttributes.Directory,
                ShareAccess.Read | ShareAccess.Write,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE,
                null);

            if (status == NTStatus.STATUS_SUCCESS)
                _fileStore.CloseFile(dirHandle);

            return status == NTStatus.STATUS_SUCCESS;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Returns names only, not paths, of the non-directory entries directly inside the folder.
        /// </summary>
        public async Task<IReadOnlyList<string>> ListFilesAsync(string remotePath, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();
                return await ListEntriesInternalAsync(VaultPath(remotePath), dirsOnly: false);
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<IReadOnlyList<string>> ListDirectoriesAsync(string remotePath, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();
                return await ListEntriesInternalAsync(VaultPath(remotePath), dirsOnly: true);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Requires the lock to be held. The work is synchronous and is wrapped in a completed
        /// task; a folder that cannot be opened yields an empty list rather than an error.
        /// </summary>
        private Task<IReadOnlyList<string>> ListEntriesInternalAsync(string fullPath, bool dirsOnly)
        {
            var status = _fileStore!.CreateFile(
                out object dirHandle, out _,
                fullPath,
                AccessMask.GENERIC_READ,
                SMBLibrary.FileAttributes.Directory,
                ShareAccess.Read | ShareAccess.Write,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE,
                null);

            if (status != NTStatus.STATUS_SUCCESS)
                return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

            var results = new List<string>();
            try
            {
                // The "*" pattern asks for every entry in the folder.
                status = _fileStore.QueryDirectory(out var queryResults, dirHandle,
                    "*", FileInformationClass.FileDirectoryInformation);

                // A complete listing ends with STATUS_NO_MORE_FILES.
                if ((status == NTStatus.STATUS_SUCCESS || status == NTStatus.STATUS_NO_MORE_FILES)
                    && queryResults != null)
                {
                    foreach (FileDirectoryInformation fi in queryResults.OfType<FileDirectoryInformation>())
                    {
                        // The "." and ".." entries the server reports for the folder and its
                        // parent are never returned.
                        if (fi.FileName is "." or "..") continue;
                        bool isDir = fi.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory);
                        // The flag picks one side: true keeps only entries with the directory
                        // attribute, false keeps only the rest.
                        if (dirsOnly == isDir)
                            results.Add(fi.FileName);
                    }
                }
            }
            finally
            {
                _fileStore.CloseFile(dirHandle);
            }

            return Task.FromResult<IReadOnlyList<string>>(results);
        }

        // ---------------------------------------------------------------- disk info

        public async Task<(long freeBytes, long totalBytes)> GetStorageInfoAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureConnected();

            // The size query is made on the share's file system, so the figures describe the
            // volume holding the share.
            NTStatus status = _fileStore!.GetFileSystemInformation(
                out SMBLibrary.FileSystemInformation info,
                FileSystemInformationClass.FileFsSizeInformation);

            if (status == NTStatus.STATUS_SUCCESS && info is FileFsSizeInformation size)
            {
                // Sizes are counted in allocation units: with 512-byte sectors and 8 sectors per
                // unit the block is 4,096 bytes, and 1,000,000 units give a total of 4,096,000,000
                // bytes.
                long blockSize  = (long)(size.BytesPerSector * size.SectorsPerAllocationUnit);
                long total      = (long)size.TotalAllocationUnits * blockSize;
                long free       = (long)size.AvailableAllocationUnits * blockSize;
                return (free, total);
            }

            // (-1, -1) signals that the server gave no usable size information.
            return (-1, -1);
            }
            finally
            {
                _lock.Release();
            }
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>Maps a vault-relative path to the full UNC sub-path.</summary>
        private string VaultPath(string relativePath)
        {
            // Leading slashes are stripped and slashes become backslashes, so with root
            // "Vaults\Main" the path "/docs/a.txt" maps to "Vaults\Main\docs\a.txt", and "" maps
            // to the root itself after the trailing backslash is trimmed.
            relativePath = relativePath.TrimStart('/').Replace('/', '\\');
            return string.IsNullOrEmpty(_vaultRoot)
                ? relativePath
                : $"{_vaultRoot}\\{relativePath}".TrimEnd('\\');
        }

        /// <summary>
        /// Returns everything before the last backslash, e.g. "Vaults\Main\docs" for
        /// "Vaults\Main\docs\a.txt", and null for "a.txt".
        /// </summary>
        private static string? GetParentPath(string fullPath)
        {
            int idx = fullPath.LastIndexOf('\\');
            return idx <= 0 ? null : fullPath[..idx];
        }

        /// <summary>
        /// Only the socket state is checked; the operations rely on _fileStore having been set by
        /// the same successful connect.
        /// </summary>
        private void EnsureConnected()
        {
            if (!IsConnected)
                throw new NasConnectionException("Not connected to NAS. Call ConnectAsync first.");
        }

        /// <summary>
        /// Resolves a hostname or IP string to an <see cref="System.Net.IPAddress"/>.
        /// SMBLibrary requires an IP address.
        /// IPv4 is preferred over IPv6.
        /// </summary>
        private static System.Net.IPAddress ResolveHost(string host)
        {
            // Fast path: already an IP address
            if (System.Net.IPAddress.TryParse(host, out var directIp))
                return directIp;

            // DNS resolution — prefer IPv4
            var addrs = System.Net.Dns.GetHostAddresses(host);
            // The first IPv4 address in the DNS answer wins; a failed lookup surfaces as the
            // exception from Dns.GetHostAddresses.
            var ipv4  = Array.Find(addrs, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (ipv4 is not null)
                return ipv4;

            // Fall back to any address (IPv6)
            var any = Array.Find(addrs, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
            // Only IPv4 and IPv6 addresses are accepted; an answer holding neither ends in the
            // exception below.
            if (any is not null)
                return any;

            throw new NasConnectionException($"Could not resolve host '{host}' to any IP address.");
        }


        // ---------------------------------------------------------------- retry/reconnect

        /// <summary>
        /// Executes an SMB operation with automatic reconnect-and-retry on connection errors.
        /// Connection failures are retried with a fixed delay before throwing to the caller.
        /// </summary>
        private async Task<T> RetryAsync<T>(Func<Task<T>> action)
        {
            // Counting from 1 with the filter attempt < MaxRetries gives at most three tries: the
            // first two connection failures wait two seconds and reconnect, and the third
            // propagates. Exceptions of any other type propagate at once, as does a failure of the
            // reconnect itself.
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
                    // Called without a token, so this reconnect cannot be cancelled; it takes the
                    // lock itself, so the action must not hold it when it throws.
                    await ConnectAsync();
                }
                attempt++;
            }
        }

        /// <summary>
        /// Lets actions without a meaningful result reuse the same retry loop by returning a bool
        /// that is discarded.
        /// </summary>
        private async Task RetryAsync(Func<Task<bool>> action)
        {
            await RetryAsync<bool>(action);
        }

        // ---------------------------------------------------------------- IDisposable

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op.
            if (_disposed) return;
            _disposed = true;
            // After this, any method that waits on the lock throws ObjectDisposedException, so the
            // instance cannot be reconnected and must be replaced.
            _lock.Dispose();
            try { _client?.Disconnect(); } catch { }
        }
    }
}
