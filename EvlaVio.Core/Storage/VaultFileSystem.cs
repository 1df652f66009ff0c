using System.Security.Cryptography;
using System.Text.Json;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.IO;
using EvlaVio.Core.Models;

namespace EvlaVio.Core.Storage;

/// <summary>
/// The vault on the share, below the vault root:
///   vault.cfg          salt, wrapped MEK and verification token (JSON, camelCase)
///   vault.db           the index of files and folders: AES-GCM under a key from the VEK, then
///                      HMAC-SHA256 under the manifest key; rewritten whole through vault.db.tmp
///   data/{id}.avd      one <see cref="VaultBlob"/> a file, under the file's own key; uploaded as
///                      {id}.avd.part and renamed when complete
/// Names of files and folders lie only inside the encrypted index. Folders are index entries.
/// </summary>
public sealed class VaultFileSystem : IDisposable
{
    private const string ConfigFile = "vault.cfg";
    private const string IndexFile  = "vault.db";
    private const string IndexTemp  = "vault.db.tmp";
    private const string DataDir    = "data";
    private const string BlobExt    = ".avd";
    private const string PartExt    = ".part";
    /// <summary>Key id of the index body; file ids are 32 hex digits, so it never meets one.</summary>
    private const string IndexKeyId = "vault.db";
    private const int MacSize = 32;
    private const int MaxParallelTransfers = 3;
    private static readonly byte[] IndexMagic = "AVDB1"u8.ToArray();

    private static readonly JsonSerializerOptions ConfigJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly INasStorage _storage;
    /// <summary>Serialises index changes; readers use the list reference, which is never changed in place.</summary>
    private readonly SemaphoreSlim _indexLock = new(1, 1);
    private VaultKey? _key;
    private List<VaultEntry> _entries = new();

    public VaultFileSystem(INasStorage storage) => _storage = storage;

    // ── Vault config ──────────────────────────────────────────────────────────

    public static async Task<VaultConfig> LoadVaultConfigAsync(INasStorage storage, CancellationToken ct = default)
    {
        var bytes = await storage.ReadFileBytesAsync(ConfigFile, ct);
        VaultConfig? cfg;
        try { cfg = JsonSerializer.Deserialize<VaultConfig>(bytes, ConfigJson); }
        catch (JsonException ex) { throw new VaultConfigCorruptException("vault.cfg is not valid JSON.", ex); }
        if (cfg is null || string.IsNullOrEmpty(cfg.Argon2Salt) || string.IsNullOrEmpty(cfg.VerificationToken))
            throw new VaultConfigCorruptException("vault.cfg lacks the salt or the verification token.");
        return cfg;
    }

    public Task<bool> VaultExistsAsync(CancellationToken ct = default) =>
        _storage.FileExistsAsync(ConfigFile, ct);

    /// <summary>Writes a new vault (empty index, then vault.cfg) and stays unlocked with the key.</summary>
    public async Task CreateVaultAsync(VaultKey key, byte[] salt, CancellationToken ct = default)
    {
        var cfg = new VaultConfig
        {
            Argon2Salt        = Convert.ToBase64String(salt),
            EncryptedMek      = key.GetEncryptedMekBase64(),
            VerificationToken = Convert.ToBase64String(key.GetVerificationToken()),
        };
        await _indexLock.WaitAsync(ct);
        try
        {
            await _storage.CreateDirectoryAsync(DataDir, ct);
            var entries = new List<VaultEntry>();
            await WriteIndexAsync(key, entries, ct);
            await _storage.WriteFileBytesAsync(ConfigFile, JsonSerializer.SerializeToUtf8Bytes(cfg, ConfigJson), ct);
            _key = key;
            _entries = entries;
        }
        finally { _indexLock.Release(); }
    }

    // ── Lock state ────────────────────────────────────────────────────────────

    /// <summary>
    /// Loads the index with this key; false when it does not verify under the key. The caller has
    /// already checked the key against vault.cfg's token, so the config is not read again here.
    /// </summary>
    public Task<bool> UnlockAsync(VaultKey key, byte[] salt, VaultConfig cfg, CancellationToken ct = default) =>
        UnlockAsync(key, salt, ct);

    public async Task<bool> UnlockAsync(VaultKey key, byte[] salt, CancellationToken ct = default)
    {
        var entries = await ReadIndexAsync(key, ct);
        if (entries is null) return false;

        await _indexLock.WaitAsync(ct);
        try
        {
            _key = key;
            _entries = entries;
        }
        finally { _indexLock.Release(); }
        return true;
    }

    /// <summary>Forgets the key and the index. The key itself belongs to the caller.</summary>
    public void Lock()
    {
        _key = null;
        _entries = new List<VaultEntry>();
    }

    public void Dispose() => Lock();

    // ── Files ─────────────────────────────────────────────────────────────────

    public async Task<VaultEntry> UploadFileAsync(string localPath, string? vaultFolder,
        CancellationToken ct = default, IProgress<long>? progress = null)
    {
        var key = EnsureUnlocked();
        var info = new FileInfo(localPath);
        var entry = new VaultEntry
        {
            Name       = info.Name,
            Type       = VaultEntryType.File,
            FolderPath = NormalizeFolder(vaultFolder),
            Size       = info.Length,
        };

        var fileKey = key.DeriveFileKey(entry.Id);
        try
        {
            var tmp = Path.Combine(Path.GetTempPath(), $"av_up_{Guid.NewGuid():N}.tmp");
            await using var encrypted = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite,
                FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            await using (var source = new FileStream(localPath, FileMode.Open, FileAccess.Read,
                             FileShare.Read, 81920, useAsync: true))
                await VaultBlob.EncryptAsync(source, encrypted, fileKey, ct);
            encrypted.Position = 0;

            var part = BlobPath(entry.Id) + PartExt;
            await _storage.WriteFileAsync(part, encrypted, ct, progress);
            await _storage.RenameFileAsync(part, BlobPath(entry.Id), ct);
        }
        finally { CryptographicOperations.ZeroMemory(fileKey); }

        return await MutateAsync(list => { list.Add(entry); return entry; }, ct);
    }

    /// <summary>
    /// Decrypts into a temp file beside localPath and moves it into place only when every chunk has
    /// verified, so a wrong key or an altered blob leaves no plaintext behind.
    /// </summary>
    public async Task DownloadFileAsync(string entryId, string localPath,
        CancellationToken ct = default, IProgress<long>? progress = null)
    {
        var key = EnsureUnlocked();
        var entry = FindFile(entryId);
        var tmp = localPath + ".avtmp";
        var fileKey = key.DeriveFileKey(entry.Id);
        try
        {
            await using (var blob = await _storage.ReadFileAsync(BlobPath(entry.Id), ct, progress))
            await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                             FileShare.None, 81920, useAsync: true))
                await VaultBlob.DecryptAsync(blob, output, fileKey, ct);
            File.Move(tmp, localPath, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(fileKey); }
    }

    public async Task DeleteFileAsync(string entryId, CancellationToken ct = default)
    {
        var entry = FindFile(entryId);
        await MutateAsync(list => list.RemoveAll(e => e.Id == entry.Id), ct);
        await _storage.DeleteFileAsync(BlobPath(entry.Id), ct);
    }

    // ── Folders ───────────────────────────────────────────────────────────────

    /// <summary>Creates a folder under parentPath ("/" or null for the root); an existing one of that name is returned.</summary>
    public Task<VaultEntry> CreateFolderAsync(string name, string? parentPath, CancellationToken ct = default)
    {
        name = ValidateName(name);
        var parent = NormalizeFolder(parentPath);
        return MutateAsync(list =>
        {
            var existing = list.FirstOrDefault(e => !e.IsFile && e.FolderPath == parent && e.Name == name);
            if (existing is not null) return existing;
            var folder = new VaultEntry { Name = name, Type = VaultEntryType.Directory, FolderPath = parent };
            list.Add(folder);
            return folder;
        }, ct);
    }

    /// <summary>Deletes a folder with all below it, and the blobs of its files.</summary>
    public async Task DeleteFolderAsync(string entryId, CancellationToken ct = default)
    {
        var folder = FindEntry(entryId);
        var removed = await MutateAsync(list =>
        {
            var gone = list.Where(e => e.Id == folder.Id || IsUnder(e.FolderPath, folder.FullPath)).ToList();
            list.RemoveAll(gone.Contains);
            return gone;
        }, ct);
        foreach (var file in removed.Where(e => e.IsFile))
            await _storage.DeleteFileAsync(BlobPath(file.Id), ct);
    }

    /// <summary>Renames a file or folder; a folder's children move with it.</summary>
    public Task RenameEntryAsync(string entryId, string newName, CancellationToken ct = default)
    {
        newName = ValidateName(newName);
        return MutateAsync(list =>
        {
            int i = list.FindIndex(e => e.Id == entryId);
            if (i < 0) throw new KeyNotFoundException("The entry is not in the vault.");
            var renamed = Copy(list[i]);
            renamed.Name = newName;
            renamed.ModifiedAt = DateTimeOffset.UtcNow;
            if (!renamed.IsFile)
            {
                string oldPath = list[i].FullPath, newPath = renamed.FullPath;
                for (int j = 0; j < list.Count; j++)
                {
                    if (!IsUnder(list[j].FolderPath, oldPath)) continue;
                    var child = Copy(list[j]);
                    child.FolderPath = newPath + child.FolderPath[oldPath.Length..];
                    list[j] = child;
                }
            }
            list[i] = renamed;
            return true;
        }, ct);
    }

    // ── Queries ───────────────────────────────────────────────────────────────

    /// <summary>The entries directly in a folder, folders first, then by name.</summary>
    public IReadOnlyList<VaultEntry> ListFolder(string? path)
    {
        EnsureUnlocked();
        var folder = NormalizeFolder(path);
        return _entries.Where(e => e.FolderPath == folder)
            .OrderBy(e => e.IsFile)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The plaintext bytes of all files in a folder and below it.</summary>
    public long GetFolderSize(string? path)
    {
        EnsureUnlocked();
        var folder = NormalizeFolder(path);
        return _entries.Where(e => e.IsFile && IsUnder(e.FolderPath, folder)).Sum(e => e.Size);
    }

    /// <summary>The entry, or null for an id the vault does not hold.</summary>
    public VaultEntry? GetEntry(string entryId)
    {
        EnsureUnlocked();
        return _entries.FirstOrDefault(e => e.Id == entryId);
    }

    public Task<bool> ToggleStarAsync(string entryId, CancellationToken ct = default) =>
        MutateAsync(list =>
        {
            int i = list.FindIndex(e => e.Id == entryId);
            if (i < 0) throw new KeyNotFoundException("The entry is not in the vault.");
            var starred = Copy(list[i]);
            starred.IsStarred = !starred.IsStarred;
            list[i] = starred;
            return starred.IsStarred;
        }, ct);

    public IReadOnlyList<VaultEntry> ListStarred()
    {
        EnsureUnlocked();
        return _entries.Where(e => e.IsStarred).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The files most recently added or changed, newest first.</summary>
    public IReadOnlyList<VaultEntry> ListRecent(int maxCount)
    {
        EnsureUnlocked();
        return _entries.Where(e => e.IsFile).OrderByDescending(e => e.ModifiedAt).Take(maxCount).ToList();
    }

    // ── Maintenance ───────────────────────────────────────────────────────────

    /// <summary>Removes the file entries whose blob is gone from the share; returns how many.</summary>
    public async Task<int> PruneMissingEntriesAsync(CancellationToken ct = default)
    {
        EnsureUnlocked();
        var present = new HashSet<string>(await _storage.ListFilesAsync(DataDir, ct), StringComparer.OrdinalIgnoreCase);
        return await MutateAsync(list => list.RemoveAll(e => e.IsFile && !present.Contains(e.Id + BlobExt)), ct);
    }

    /// <summary>Checks that every file's blob is there with the size its plaintext gives.</summary>
    public async Task<IntegrityReport> VerifyDataIntegrityAsync(CancellationToken ct = default)
    {
        EnsureUnlocked();
        var report = new IntegrityReport();
        foreach (var file in _entries.Where(e => e.IsFile))
        {
            ct.ThrowIfCancellationRequested();
            long size = await _storage.GetFileSizeAsync(BlobPath(file.Id), ct);
            if (size < 0) report.MissingFiles.Add(file.FullPath);
            else if (size != VaultBlob.EncryptedLength(file.Size)) report.CorruptFiles.Add(file.FullPath);
            report.FilesChecked++;
        }
        return report;
    }

    /// <summary>Decrypts every blob (discarding the plaintext); progress is in percent.</summary>
    public async Task<IntegrityReport> VerifyCryptographicIntegrityAsync(IProgress<int>? progress,
        CancellationToken ct = default)
    {
        var key = EnsureUnlocked();
        var files = _entries.Where(e => e.IsFile).ToList();
        var report = new IntegrityReport();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var fileKey = key.DeriveFileKey(file.Id);
            try
            {
                await using var blob = await _storage.ReadFileAsync(BlobPath(file.Id), ct);
                await VaultBlob.DecryptAsync(blob, Stream.Null, fileKey, ct);
            }
            catch (FileNotFoundException) { report.MissingFiles.Add(file.FullPath); }
            catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
            {
                report.CorruptFiles.Add(file.FullPath);
            }
            finally { CryptographicOperations.ZeroMemory(fileKey); }
            report.FilesChecked++;
            progress?.Report(report.FilesChecked * 100 / files.Count);
        }
        if (files.Count == 0) progress?.Report(100);
        return report;
    }

    /// <summary>Deletes uploads that never completed (data/*.part); returns how many.</summary>
    public async Task<int> CleanupOrphanedPartsAsync(CancellationToken ct = default)
    {
        int cleaned = 0;
        foreach (var name in await _storage.ListFilesAsync(DataDir, ct))
        {
            if (!name.EndsWith(PartExt, StringComparison.OrdinalIgnoreCase)) continue;
            await _storage.DeleteFileAsync($"{DataDir}/{name}", ct);
            cleaned++;
        }
        return cleaned;
    }

    // ── Bulk transfer ─────────────────────────────────────────────────────────

    /// <summary>Uploads a local folder, its subfolders and files, as a folder under vaultDestPath.</summary>
    public async Task UploadFolderAsync(string localFolderPath, string? vaultDestPath,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        EnsureUnlocked();
        var root = new DirectoryInfo(localFolderPath);
        if (!root.Exists) throw new DirectoryNotFoundException($"Folder not found: {localFolderPath}");

        var top = await CreateFolderAsync(root.Name, vaultDestPath, ct);
        string VaultFolderOf(string localDir)
        {
            var rel = Path.GetRelativePath(root.FullName, localDir);
            return rel == "." ? top.FullPath : top.FullPath + "/" + rel.Replace(Path.DirectorySeparatorChar, '/');
        }

        // Parents come before their children in this order.
        foreach (var dir in root.EnumerateDirectories("*", SearchOption.AllDirectories).OrderBy(d => d.FullName.Length))
            await CreateFolderAsync(dir.Name, VaultFolderOf(dir.Parent!.FullName), ct);

        var files = root.EnumerateFiles("*", SearchOption.AllDirectories).ToList();
        progress.Begin(files.Count, files.Sum(f => VaultBlob.EncryptedLength(f.Length)));
        await RunTransfersAsync(files, f => (f.Name, VaultBlob.EncryptedLength(f.Length)), "Upload", progress,
            (f, reporter, token) => UploadFileAsync(f.FullName, VaultFolderOf(f.DirectoryName!), token, reporter), ct);
    }

    /// <summary>Downloads a vault folder with all below it into a folder of the same name under localDestPath.</summary>
    public async Task DownloadFolderAsync(string? vaultFolderPath, string localDestPath,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        EnsureUnlocked();
        var folder = NormalizeFolder(vaultFolderPath);
        var localRoot = Path.Combine(localDestPath, folder == "/" ? "" : folder[(folder.LastIndexOf('/') + 1)..]);
        string LocalDirOf(string vaultFolder) => Path.Combine(localRoot,
            vaultFolder[folder.Length..].TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

        var below = _entries.Where(e => IsUnder(e.FolderPath, folder)).ToList();
        Directory.CreateDirectory(localRoot);
        foreach (var sub in below.Where(e => !e.IsFile))
            Directory.CreateDirectory(LocalDirOf(sub.FullPath));

        var targets = below.Where(e => e.IsFile)
            .Select(e => (Entry: e, Local: Path.Combine(LocalDirOf(e.FolderPath), e.Name))).ToList();
        await DownloadAllAsync(targets, progress, ct);
    }

    /// <summary>Downloads the given files into one local folder; ids the vault does not hold are skipped.</summary>
    public async Task DownloadFilesAsync(IEnumerable<string> entryIds, string localDestDir,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        EnsureUnlocked();
        Directory.CreateDirectory(localDestDir);
        var targets = entryIds.Select(GetEntry).OfType<VaultEntry>().Where(e => e.IsFile)
            .Select(e => (Entry: e, Local: Path.Combine(localDestDir, e.Name))).ToList();
        await DownloadAllAsync(targets, progress, ct);
    }

    private Task DownloadAllAsync(List<(VaultEntry Entry, string Local)> targets,
        BulkTransferProgress progress, CancellationToken ct)
    {
        progress.Begin(targets.Count, targets.Sum(t => VaultBlob.EncryptedLength(t.Entry.Size)));
        return RunTransfersAsync(targets, t => (t.Entry.Name, VaultBlob.EncryptedLength(t.Entry.Size)),
            "Download", progress, (t, reporter, token) => DownloadFileAsync(t.Entry.Id, t.Local, token, reporter), ct);
    }

    /// <summary>
    /// Runs the transfers a few at a time, one ActiveTransferItem each. Cancelling an item's own
    /// token drops that item alone; any other failure ends the whole run.
    /// </summary>
    private static Task RunTransfersAsync<T>(IReadOnlyList<T> items, Func<T, (string Name, long Bytes)> describe,
        string direction, BulkTransferProgress progress,
        Func<T, IProgress<long>, CancellationToken, Task> transfer, CancellationToken ct) =>
        Parallel.ForEachAsync(items,
            new ParallelOptions { MaxDegreeOfParallelism = MaxParallelTransfers, CancellationToken = ct },
            async (item, token) =>
            {
                var (name, bytes) = describe(item);
                var active = progress.StartItem(name, bytes, direction);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, active.ItemCts.Token);
                try
                {
                    await transfer(item, new ItemProgress(progress, active), linked.Token);
                    progress.CompleteItem(active);
                }
                catch (OperationCanceledException) when (active.ItemCts.IsCancellationRequested && !token.IsCancellationRequested)
                {
                    progress.DropItem(active);
                }
                catch
                {
                    progress.DropItem(active);
                    throw;
                }
            });

    private sealed class ItemProgress(BulkTransferProgress bulk, ActiveTransferItem item) : IProgress<long>
    {
        public void Report(long delta) => bulk.AddBytes(item, delta);
    }

    // ── Index ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Applies a change to a copy of the index, writes it, and only then makes it current, so a
    /// failed write leaves the index as it was. Changes run one at a time.
    /// </summary>
    private async Task<T> MutateAsync<T>(Func<List<VaultEntry>, T> change, CancellationToken ct)
    {
        await _indexLock.WaitAsync(ct);
        try
        {
            var key = EnsureUnlocked();
            var next = new List<VaultEntry>(_entries);
            var result = change(next);
            await WriteIndexAsync(key, next, ct);
            _entries = next;
            return result;
        }
        finally { _indexLock.Release(); }
    }

    private async Task WriteIndexAsync(VaultKey key, List<VaultEntry> entries, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(entries);
        var indexKey = key.DeriveFileKey(IndexKeyId);
        var macKey = key.GetManifestKeyCopy();
        byte[] file;
        try
        {
            var body = VaultCrypto.Encrypt(indexKey, json, aad: IndexFile);
            file = [.. IndexMagic, .. HMACSHA256.HashData(macKey, body), .. body];
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            CryptographicOperations.ZeroMemory(indexKey);
            CryptographicOperations.ZeroMemory(macKey);
        }
        await _storage.WriteFileBytesAsync(IndexTemp, file, ct);
        await _storage.RenameFileAsync(IndexTemp, IndexFile, ct);
    }

    /// <summary>The index, an empty one when the vault has none yet, or null when it does not verify.</summary>
    private async Task<List<VaultEntry>?> ReadIndexAsync(VaultKey key, CancellationToken ct)
    {
        if (!await _storage.FileExistsAsync(IndexFile, ct)) return new List<VaultEntry>();
        var file = await _storage.ReadFileBytesAsync(IndexFile, ct);
        int header = IndexMagic.Length + MacSize;
        if (file.Length < header || !file.AsSpan(0, IndexMagic.Length).SequenceEqual(IndexMagic))
            return null;

        var body = file[header..];
        var macKey = key.GetManifestKeyCopy();
        var indexKey = key.DeriveFileKey(IndexKeyId);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(macKey, body),
                    file.AsSpan(IndexMagic.Length, MacSize)))
                return null;
            var json = VaultCrypto.Decrypt(indexKey, body, aad: IndexFile);
            return JsonSerializer.Deserialize<List<VaultEntry>>(json) ?? new List<VaultEntry>();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(macKey);
            CryptographicOperations.ZeroMemory(indexKey);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private VaultKey EnsureUnlocked() =>
        _key ?? throw new InvalidOperationException("Vault is locked. Authenticate first.");

    private VaultEntry FindEntry(string entryId) =>
        GetEntry(entryId) ?? throw new KeyNotFoundException("The entry is not in the vault.");

    private VaultEntry FindFile(string entryId)
    {
        var entry = FindEntry(entryId);
        return entry.IsFile ? entry : throw new InvalidOperationException($"'{entry.Name}' is a folder.");
    }

    private static string BlobPath(string id) => $"{DataDir}/{id}{BlobExt}";

    /// <summary>"/" for the root (also null and ""), otherwise "/a/b" with no trailing slash.</summary>
    private static string NormalizeFolder(string? path)
    {
        var parts = (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return "/" + string.Join('/', parts);
    }

    /// <summary>True when folderPath is ancestor or lies below it.</summary>
    private static bool IsUnder(string folderPath, string ancestor) =>
        folderPath == ancestor || ancestor == "/" || folderPath.StartsWith(ancestor + "/", StringComparison.Ordinal);

    private static string ValidateName(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0)
            throw new ArgumentException("A name must not be empty, '.' or '..', nor hold '/' or '\\'.");
        return name;
    }

    private static VaultEntry Copy(VaultEntry e) => new()
    {
        Id = e.Id, Name = e.Name, Type = e.Type, FolderPath = e.FolderPath, Size = e.Size,
        CreatedAt = e.CreatedAt, ModifiedAt = e.ModifiedAt, IsStarred = e.IsStarred,
    };
}
