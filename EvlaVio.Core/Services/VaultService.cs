using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvlaVio.Core.Auth;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Models;
using EvlaVio.Core.Storage;

namespace EvlaVio.Core.Services;

/// <summary>
/// Holds one NAS connection, its vault file system and at most one active key. Unlock requires a
/// connection, and operations guarded by EnsureUnlocked require both a connection and a key.
/// </summary>
public sealed class VaultService : IAsyncDisposable
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VaultNX", "settings.json");

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly AuditLogger _audit;
    private readonly PasswordAuthProvider _passwordProvider;
    private readonly AuthService _authService;

    private SmbStorage? _storage;
    private VaultFileSystem? _vfs;
    private VaultKey? _activeKey;
    private AppSettings _settings = new();
    private System.Threading.Timer? _autoLockTimer;
    private bool _disposed;

    // SynchronizationContext captured on construction (for cross-thread event dispatch).
    private readonly System.Threading.SynchronizationContext? _syncCtx;

    // Rate limiting for unlock attempts.
    private int _failedUnlockAttempts;
    /// <summary>
    /// The flag stays set after the window passes. IsUnlockLockedOut also compares against
    /// _lockoutUntil, so an expired lockout reads as not locked out.
    /// </summary>
    private bool _unlockLockedOut;
    private DateTimeOffset _lockoutUntil;

    public event EventHandler? VaultLocked;
    public event EventHandler? VaultUnlocked;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<TransferProgress>? TransferProgressChanged;
    public event EventHandler<string>? ErrorOccurred;

    /// <summary>Fires after unlock if incomplete (*.part) transfer sessions were found and auto-cleaned.
    /// The int argument is the number of orphan files deleted.</summary>
    public event EventHandler<int>? IncompleteSessionDetected;

    public VaultService()
    {
        // Lock, unlock and incomplete-session events are posted to the context that is current
        // here. The service must therefore be created on the UI thread for UI handlers to run
        // there. With no context, handlers run on the raising thread.
        _syncCtx = System.Threading.SynchronizationContext.Current;
        _audit = new AuditLogger();
        _passwordProvider = new PasswordAuthProvider();
        _authService = new AuthService(_passwordProvider);
    }
    public bool IsUnlocked => _activeKey != null;
    public bool IsConnected => _storage?.IsConnected ?? false;
    public AppSettings Settings => _settings;
    public PasswordAuthProvider PasswordProvider => _passwordProvider;
    public INasStorage? Storage => _storage;

    /// <summary>Optional license service injected by the App layer — used by UnlockWithPasswordAsync and
    /// UnlockVaultAsync to gate unlock when a license key is configured but expired/invalid.
    /// Null (default) means no license gating (e.g. dev or DLL-only consumers).</summary>
    public LicenseService? LicenseService { get; set; }

    /// <summary>Returns true while too many failed unlock attempts are in effect and the lockout has not expired.</summary>
    public bool IsUnlockLockedOut => _unlockLockedOut && DateTimeOffset.UtcNow < _lockoutUntil;

    /// <summary>
    /// This is zero whenever no lockout is in effect, so the message never shows a negative wait.
    /// </summary>
    public TimeSpan LockoutRemaining =>
        IsUnlockLockedOut ? _lockoutUntil - DateTimeOffset.UtcNow : TimeSpan.Zero;

    /// <summary>Returns a non-empty user-facing message when the license is configured but unusable
    /// so unlock can render an actionable error instead of a bare crypto failure.
    /// Returns null when licensing is not enforced (no license configured, or LicenseService not wired).</summary>
    private string? GetLicenseBlockReason()
    {
        // Without a license service, unlock is never gated. Only Expired and Invalid block; every
        // other status passes.
        if (LicenseService is null) return null;
        return LicenseService.CurrentStatus switch
        {
            LicenseStatus.Expired => $"Your license has expired. Renew it in Settings → License to unlock the vault.",
            LicenseStatus.Invalid => $"License is invalid or has been tampered with. Re-activate in Settings → License.",
            _ => null,
        };
    }

    // ── Initialization ────────────────────────────────────────────────────────

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await LoadSettingsAsync();
        await _audit.LogAsync(AuditEvent.ServiceStarted);
        SetStatus("VaultNX initialized.");
    }

    // ── NAS Connection ────────────────────────────────────────────────────────

    public async Task ConnectAsync(NasConnectionConfig config, CancellationToken ct = default)
    {
        // Reconnecting first tears down the old session, which also locks the vault.
        if (_storage is not null)
            await DisconnectAsync(ct);

        // Decrypt stored password; an empty array stands for an empty password.
        var plainBytes = config.EncryptedPassword.Length == 0 ? [] :
            ProtectedData.Unprotect(
                config.EncryptedPassword, null,
                DataProtectionScope.CurrentUser);
        var password = Encoding.UTF8.GetString(plainBytes);
        // The decrypted bytes are wiped once they have been decoded into a string.
        CryptographicOperations.ZeroMemory(plainBytes);

        _storage = new SmbStorage(
            config.Host, config.ShareName, config.VaultRoot,
            config.Username, password, config.Domain, config.Port);

        try
        {
            SetStatus($"Connecting to {config.Host}\\{config.ShareName}...");
            await _storage.ConnectAsync(ct);
            _vfs = new VaultFileSystem(_storage);
            await _audit.LogAsync(AuditEvent.NasConnected, $"Host={config.Host}");
            SetStatus("Connected to NAS.");
        }
        catch (NasConnectionException ex)
        {
            // On failure, storage and vfs are cleared so EnsureConnected rejects later calls. Only
            // NasConnectionException is audited and reported through ErrorOccurred; other
            // exceptions are rethrown as they are.
            _storage.Dispose();
            _storage = null;
            _vfs = null;
            await _audit.LogAsync(AuditEvent.NasConnectionFailed, ex.Message);
            ErrorOccurred?.Invoke(this, ex.Message);
            throw;
        }
        catch
        {
            _storage?.Dispose();
            _storage = null;
            _vfs = null;
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // Locking comes first so the key is released while _vfs still exists to be locked.
        LockVault();
        _vfs?.Dispose();
        _vfs = null;

        if (_storage is not null)
        {
            await _storage.DisconnectAsync(ct);
            _storage.Dispose();
            _storage = null;
            await _audit.LogAsync(AuditEvent.NasDisconnected);
        }
        SetStatus("Disconnected from NAS.");
    }

    // ── Vault Unlock / Password Change ────────────────────────────────────────

    /// <summary>
    /// Password-agnostic unlock. The caller supplies the password bytes directly;
    /// salt load, Argon2id, MEK unwrap, token verify and state establishment follow.
    /// </summary>
    public async Task<bool> UnlockWithPasswordAsync(byte[] passwordBytes, CancellationToken ct = default)
    {
        EnsureConnected();
        // The guards run in the order license, integrity, lockout. All three throw before
        // vault.cfg is read or any key is derived, and none of them counts as a failed attempt.
        var licenseBlock = GetLicenseBlockReason();
        if (licenseBlock is not null)
            throw new InvalidOperationException(licenseBlock);
        if (AppIntegrityChecker.IsCorrupted)
            throw new InvalidOperationException(
                "Application integrity compromised. Encryption and decryption are disabled.");
        if (IsUnlockLockedOut)
            throw new InvalidOperationException(
                $"Too many failed attempts. Try again in {LockoutRemaining.TotalSeconds:F0} seconds.");

        var cfg = await VaultFileSystem.LoadVaultConfigAsync(_storage!, ct);
        var salt = Convert.FromBase64String(cfg.Argon2Salt);
        SetStatus("Deriving vault key — please wait...");

        VaultKey key;
        try
        {
            // Argon2 derivation runs on the thread pool so the caller's thread stays free. The
            // token can only stop the work before it starts.
            key = await Task.Run(() =>
                        new VaultKey(passwordBytes, salt, cfg.EncryptedMek), ct);
        }
        catch (Exception ex) when (ex is CryptographicException
                                    or AuthenticationTagMismatchException)
        {
            // MEK unwrap failed because the password is wrong.
            RecordFailedAttempt();
            // A wrong password returns false; only the guards above throw.
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Incorrect password (MEK tag mismatch)");
            return false;
        }

        // Verify token matches KEK — guards against vault.cfg being replaced by another user.
        var tokenWire = Convert.FromBase64String(cfg.VerificationToken);
        if (!key.VerifyAgainstToken(tokenWire))
        {
            key.Dispose();
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Token mismatch");
            return false;
        }

        // On vaults created by older builds, EncryptedMek may be null or empty.
        // Wrap now and persist so future unlocks complete cleanly.
        if (string.IsNullOrEmpty(cfg.EncryptedMek))
        {
            // This is the upgrade path for configs without a wrapped MEK. Only a key that passed
            // the token check has its MEK wrapped, and vault.cfg is rewritten in place.
            cfg.EncryptedMek = key.GetEncryptedMekBase64();
            var updatedCfg = JsonSerializer.Serialize(cfg, _jsonOpts);
            try
            {
                await _storage!.WriteFileBytesAsync("vault.cfg",
                                    Encoding.UTF8.GetBytes(updatedCfg), ct);
            }
            catch
            {
                key.Dispose();
                throw;
            }
        }

        // Delegate to VaultFileSystem.UnlockAsync, passing the loaded config.
        if (!await _vfs!.UnlockAsync(key, salt, cfg, ct))
        {
            key.Dispose();
            RecordFailedAttempt();
            return false;
        }

        // Counters are cleared only after the MEK, token and file-system checks have all passed.
        _failedUnlockAttempts = 0;
        _unlockLockedOut = false;
        _activeKey = key;  // sole owner for lifecycle (disposed in LockVault / DisposeAsync)
        await _audit.LogAsync(AuditEvent.UnlockSuccess);
        SetStatus("Vault unlocked.");

        // Orphan cleanup runs in the background and is not awaited, so unlock returns without
        // waiting for it. The event fires only when at least one file was removed.
        _ = Task.Run(async () =>
        {
            var cleaned = await _vfs.CleanupOrphanedPartsAsync();
            if (cleaned > 0) RaiseIncompleteSession(cleaned);
        });

        // The timer is started after _activeKey is set because its callback reads that field.
        StartAutoLockTimer();
        RaiseUnlocked();
        return true;
    }

    /// <summary>
    /// Verifies a password without establishing any vault state. Used by the change-password
    /// dialog to flag a wrong current password early without committing anything.
    /// </summary>
    public async Task<bool> VerifyPasswordAsync(byte[] passwordBytes, CancellationToken ct = default)
    {
        EnsureConnected();
        VaultConfig cfg;
        try
        {
            cfg = await VaultFileSystem.LoadVaultConfigAsync(_storage!, ct);
        }
        catch
        {
            return false; // fail closed — vault.cfg missing or unparseable
        }

        var salt = Convert.FromBase64String(cfg.Argon2Salt);
        // The derivation works on a copy, so the caller's array is never handed to VaultKey. No
        // failed attempt is recorded here, and every failure, including cancellation, comes back
        // as false.
        var pwCopy = (byte[])passwordBytes.Clone();
        try
        {
            using var key = await Task.Run(() =>
                new VaultKey(pwCopy, salt, cfg.EncryptedMek), ct);
            var tokenWire = Convert.FromBase64String(cfg.VerificationToken);
            return key.VerifyAgainstToken(tokenWire);
        }
        catch
        {
            return false; // AuthenticationTagMismatchException, CryptographicException, etc.
        }
    }

    /// <summary>
    /// Rewrites vault.cfg with a new password. The old password is verified
    /// first (both MEK tag and token), then a fresh Argon2 salt + new MEK + new token
    /// are generated and persisted via a temp-file + rename.
    /// </summary>
    public async Task<bool> ChangeMasterPasswordAsync(byte[] currentPassword, byte[] newPassword, CancellationToken ct = default)
    {
        EnsureConnected();
        if (AppIntegrityChecker.IsCorrupted)
            throw new InvalidOperationException("Application integrity compromised. Encryption operations are disabled.");
        if (IsUnlockLockedOut)
            throw new InvalidOperationException($"Too many failed attempts. Try again in {LockoutRemaining.TotalSeconds:F0} seconds.");

        var cfg = await VaultFileSystem.LoadVaultConfigAsync(_storage!, ct);
        var salt = Convert.FromBase64String(cfg.Argon2Salt);

        // Verify old password (both MEK tag & token). Catch crypto failure for
        // MEK tag mismatch, and validate token separately.
        VaultKey oldKey;
        try
        {
            oldKey = await Task.Run(() =>
                new VaultKey(currentPassword, salt, cfg.EncryptedMek), ct);
        }
        catch (Exception ex) when (ex is CryptographicException
                                    or AuthenticationTagMismatchException)
        {
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed,
                "Incorrect current password during password change (MEK tag mismatch)");
            // Unlike the unlock paths, a wrong current password throws here instead of returning
            // false. It still counts toward lockout.
            throw new InvalidOperationException("Current password is incorrect.");
        }

        // Disposed when the method returns, after CreateWithNewPassword has used it.
        using var ownedOldKey = oldKey;
        {
            var tokenWire = Convert.FromBase64String(cfg.VerificationToken);
            if (!oldKey.VerifyAgainstToken(tokenWire))
            {
                RecordFailedAttempt();
                await _audit.LogAsync(AuditEvent.UnlockFailed,
                    "Token mismatch during password change");
                throw new InvalidOperationException("Current password is incorrect.");
            }
        }

        // Generate a fresh Argon2id salt and build a new VaultKey with fresh MEK.
        var newSalt = KeyDerivation.GenerateSalt();
        var newKey = await Task.Run(() =>
            oldKey.CreateWithNewPassword(newPassword, newSalt), ct);

        try
        {
            // Persist new config: write to .tmp then rename to vault.cfg.
            cfg.Argon2Salt         = Convert.ToBase64String(newSalt);
            cfg.EncryptedMek       = newKey.GetEncryptedMekBase64();
            cfg.VerificationToken  = Convert.ToBase64String(newKey.GetVerificationToken());

            var newCfgJson = JsonSerializer.Serialize(cfg, _jsonOpts);
            const string tempCfg = "vault.cfg.tmp";
            // The new config is written to a temp file first, so a failed write leaves vault.cfg
            // as it was.
            await _storage!.WriteFileBytesAsync(tempCfg,
                Encoding.UTF8.GetBytes(newCfgJson), ct);

            // Best-effort backup of the original vault.cfg, then rename the new one over it.
            try
            {
                // Failures of the backup copy are swallowed, and the rename below proceeds either
                // way.
                var oldCfg = await _storage.ReadFileBytesAsync("vault.cfg", ct);
                await _storage.WriteFileBytesAsync("vault.cfg.bak", oldCfg, ct);
            }
            catch { }

            // Later unlocks use the new salt, MEK and token only once this rename has happened.
            await _storage.RenameFileAsync(tempCfg, "vault.cfg", ct);

            await _audit.LogAsync(AuditEvent.PasswordChanged,
                "Master password changed successfully.");

            // Disable Windows Hello since the stored secret was tied to the old password.
            if (WindowsHelloSetupService.IsSetup)
                WindowsHelloSetupService.Disable();

            // Lock the vault so user re-unlocks with the new password.
            if (_activeKey is not null)
                LockVault();

            return true;
        }
        finally
        {
            // newKey only supplies the new wrapped MEK and token. It is disposed on success and on
            // failure and never becomes the active key.
            newKey?.Dispose();
        }
    }

    /// <summary>Unlocks the vault through the configured authentication service.</summary>
    public async Task<bool> UnlockVaultAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        var licenseBlock = GetLicenseBlockReason();
        if (licenseBlock is not null)
            throw new InvalidOperationException(licenseBlock);
        if (AppIntegrityChecker.IsCorrupted)
            throw new InvalidOperationException(
                "Application integrity compromised. Encryption and decryption are disabled.");
        if (IsUnlockLockedOut)
            throw new InvalidOperationException(
                $"Too many failed attempts. Try again in {LockoutRemaining.TotalSeconds:F0} seconds.");

        var cfg = await VaultFileSystem.LoadVaultConfigAsync(_storage!, ct);
        var salt = Convert.FromBase64String(cfg.Argon2Salt);
        SetStatus("Deriving vault key -- please wait...");

        // A null key from the auth service counts as a failed attempt, the same as a wrong
        // password.
        VaultKey? key;
        try
        {
            key = await _authService.UnlockAsync(salt, cfg.EncryptedMek, ct);
        }
        catch (CryptographicException)
        {
            // MEK unwrap failed because the password is wrong.
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Incorrect password (MEK tag mismatch)");
            return false;
        }
        if (key is null)
        {
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Auth returned null");
            return false;
        }

        var tokenWire = Convert.FromBase64String(cfg.VerificationToken);
        if (!key.VerifyAgainstToken(tokenWire))
        {
            key.Dispose();
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Token mismatch");
            return false;
        }

        if (!await _vfs!.UnlockAsync(key, salt, ct))
        {
            key.Dispose();
            RecordFailedAttempt();
            return false;
        }

        _failedUnlockAttempts = 0;
        _unlockLockedOut = false;
        _activeKey = key;  // sole owner for lifecycle (disposed in LockVault / DisposeAsync)
        await _audit.LogAsync(AuditEvent.UnlockSuccess);
        SetStatus("Vault unlocked.");

        _ = Task.Run(async () =>
        {
            var cleaned = await _vfs.CleanupOrphanedPartsAsync();
            if (cleaned > 0) RaiseIncompleteSession(cleaned);
        });

        StartAutoLockTimer();
        RaiseUnlocked();
        return true;
    }

    // ── Critical Action Audit ─────────────────────────────────────────────────

    /// <summary>Logs an audit event for a critical security action (delete, settings change, etc.).</summary>
    public void AuditLog(AuditEvent ev, string? detail = null)
        => _audit.Log(ev, detail);
    public void LockVault()
    {
        // The timer is stopped first because LockVault can itself run from the timer callback.
        // Calling this when already locked still logs VaultLocked and raises the event.
        _autoLockTimer?.Dispose();
        _autoLockTimer = null;

        _vfs?.Lock();
        _authService.Lock(_activeKey);
        _activeKey = null;

        // The log call is fire-and-forget because this method is synchronous and can run on the
        // timer thread.
        _ = _audit.LogAsync(AuditEvent.VaultLocked);
        SetStatus("Vault locked.");
        RaiseLocked();
    }

    // ── File Operations ───────────────────────────────────────────────────────

    public async Task<VaultEntry> UploadFileAsync(string localPath, string vaultFolder,
        CancellationToken ct = default, IProgress<long>? progress = null)
    {
        EnsureUnlocked();
        SetStatus($"Encrypting {Path.GetFileName(localPath)}...");

        try
        {
            var entry = await _vfs!.UploadFileAsync(localPath, vaultFolder, ct, progress);
            await _audit.LogAsync(AuditEvent.FileUploaded, $"Size={entry.SizeFormatted}");
            SetStatus($"Upload complete: {entry.Name}");
            return entry;
        }
        catch (Exception ex)
        {
            await _audit.LogAsync(AuditEvent.TransferFailed, $"Upload failed: {ex.Message}");
            SetStatus($"Upload failed: {Path.GetFileName(localPath)}");
            throw;
        }
    }

    public async Task DownloadFileAsync(string entryId, string localPath,
        CancellationToken ct = default, IProgress<long>? progress = null)
    {
        EnsureUnlocked();
        // The lookup sits outside the try, so a failure here is not audited as TransferFailed.
        var entry = _vfs!.GetEntry(entryId);
        SetStatus($"Downloading {entry.Name}...");

        try
        {
            await _vfs.DownloadFileAsync(entryId, localPath, ct, progress);
            await _audit.LogAsync(AuditEvent.FileDownloaded);
            SetStatus($"Download complete: {entry.Name}");

            // ClipboardClearSec values below 1 are raised to 1 second.
            if (_settings.ClipboardClear)
                SecureMemory.ScheduleClipboardClear(
                    TimeSpan.FromSeconds(Math.Max(1, _settings.ClipboardClearSec)));
        }
        catch (Exception ex)
        {
            await _audit.LogAsync(AuditEvent.TransferFailed, $"Download failed: {ex.Message}");
            SetStatus($"Download failed: {entry.Name}");
            throw;
        }
    }

    public async Task DeleteFileAsync(string entryId, CancellationToken ct = default)
    {
        EnsureUnlocked();
        await _vfs!.DeleteFileAsync(entryId, ct);
        await _audit.LogAsync(AuditEvent.FileDeleted);
    }

    public async Task<VaultEntry> CreateFolderAsync(string name, string? parentPath, CancellationToken ct = default)
    {
        EnsureUnlocked();
        var entry = await _vfs!.CreateFolderAsync(name, parentPath, ct);
        await _audit.LogAsync(AuditEvent.FolderCreated);
        return entry;
    }

    public async Task DeleteFolderAsync(string entryId, CancellationToken ct = default)
    {
        EnsureUnlocked();
        await _vfs!.DeleteFolderAsync(entryId, ct);
        await _audit.LogAsync(AuditEvent.FolderDeleted);
    }

    public async Task RenameEntryAsync(string entryId, string newName, CancellationToken ct = default)
    {
        EnsureUnlocked();
        await _vfs!.RenameEntryAsync(entryId, newName, ct);
        await _audit.LogAsync(AuditEvent.EntryRenamed);
    }

    public IReadOnlyList<VaultEntry> ListFolder(string? path = null)
    {
        EnsureUnlocked();
        return _vfs!.ListFolder(path);
    }

    public long GetFolderSize(string? path = null)
    {
        EnsureUnlocked();
        return _vfs!.GetFolderSize(path);
    }

    public VaultEntry GetEntry(string entryId)
    {
        EnsureUnlocked();
        return _vfs!.GetEntry(entryId);
    }

    public async Task<bool> VaultExistsAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        return await _vfs!.VaultExistsAsync(ct);
    }

    public async Task<bool> ToggleStarAsync(string entryId, CancellationToken ct = default)
    {
        EnsureUnlocked();
        return await _vfs!.ToggleStarAsync(entryId, ct);
    }

    public IReadOnlyList<VaultEntry> ListStarred()
    {
        EnsureUnlocked();
        return _vfs!.ListStarred();
    }

    public IReadOnlyList<VaultEntry> ListRecent(int maxCount = 50)
    {
        EnsureUnlocked();
        return _vfs!.ListRecent(maxCount);
    }

    public async Task<int> PruneMissingEntriesAsync(CancellationToken ct = default)
    {
        EnsureUnlocked();
        return await _vfs!.PruneMissingEntriesAsync(ct);
    }

    public async Task<IntegrityReport> VerifyDataIntegrityAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        return await _vfs!.VerifyDataIntegrityAsync(ct);
    }

    public async Task<IntegrityReport> VerifyCryptographicIntegrityAsync(
        IProgress<int>? progress, CancellationToken ct = default)
    {
        EnsureConnected();
        return await _vfs!.VerifyCryptographicIntegrityAsync(progress, ct);
    }

    // ── Bulk Transfer ─────────────────────────────────────────────────────────

    public async Task UploadFolderAsync(string localFolderPath, string vaultDestPath,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        EnsureConnected();
        await _vfs!.UploadFolderAsync(localFolderPath, vaultDestPath, progress, ct);
    }

    public async Task DownloadFolderAsync(string vaultFolderPath, string localDestPath,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        EnsureConnected();
        await _vfs!.DownloadFolderAsync(vaultFolderPath, localDestPath, progress, ct);
    }

    public async Task DownloadFilesAsync(IEnumerable<string> entryIds, string localDestDir,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        EnsureConnected();
        await _vfs!.DownloadFilesAsync(entryIds, localDestDir, progress, ct);
    }

    public async Task CreateVaultAsync(byte[] passwordBytes, CancellationToken ct = default)
    {
        EnsureConnected();
        var salt = KeyDerivation.GenerateSalt();
        var key = await Task.Run(() =>
            new VaultKey(passwordBytes, salt, "NEW"), ct);
        try
        {
            await _vfs!.CreateVaultAsync(key, salt, ct);
            // From here the service owns the key. On any failure above, the key is disposed
            // instead.
            _activeKey = key;  // sole owner for lifecycle (disposed in LockVault / DisposeAsync)
            await _audit.LogAsync(AuditEvent.VaultCreated);
            StartAutoLockTimer();
            RaiseUnlocked();
        }
        catch
        {
            if (!ReferenceEquals(_activeKey, key)) key.Dispose();
            throw;
        }
    }

    // ── Settings ──────────────────────────────────────────────────────────────

    public async Task SaveSettingsAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);

        // Load existing settings file as a raw dict to preserve fields we don't
        // surface in the typed AppSettings POCO (e.g. licenseKey).
        var extras = new Dictionary<string, JsonElement>();
        // Existing keys are loaded first so that fields absent from AppSettings survive the
        // rewrite. If the file is unreadable it is ignored and only the typed values are written.
        if (File.Exists(SettingsPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(SettingsPath);
                using var doc = JsonDocument.Parse(json);
                foreach (var prop in doc.RootElement.EnumerateObject())
                    extras[prop.Name] = prop.Value.Clone();
            }
            catch { /* corrupt file → start fresh */ }
        }

        // Merge typed AppSettings over the extras dict (typed values win for known fields).
        var typedJson = JsonSerializer.Serialize(_settings, _jsonOpts);
        using var typedDoc = JsonDocument.Parse(typedJson);
        // Typed values overwrite keys of the same name. For example, a stale autoLockMinutes in
        // the file gives way to the current setting.
        foreach (var prop in typedDoc.RootElement.EnumerateObject())
            extras[prop.Name] = prop.Value.Clone();

        // Keys already carry their camelCase names, so no naming policy is needed here.
        var merged = JsonSerializer.Serialize(extras, new JsonSerializerOptions { WriteIndented = true });
        var tmpPath = SettingsPath + ".tmp";
        await File.WriteAllTextAsync(tmpPath, merged);
        // Writing to a temp file and then moving it over the target keeps a half-written file from
        // replacing the settings.
        File.Move(tmpPath, SettingsPath, overwrite: true);
        await _audit.LogAsync(AuditEvent.SettingsChanged);
    }

    private async Task LoadSettingsAsync()
    {
        if (!File.Exists(SettingsPath)) return;
        try
        {
            var json = await File.ReadAllTextAsync(SettingsPath);
            // A JSON null gives defaults. A missing file keeps the default instance from the field
            // initializer.
            _settings = JsonSerializer.Deserialize<AppSettings>(json, _jsonOpts) ?? new AppSettings();
        }
        catch
        {
            _settings = new AppSettings();
        }
    }

    // ── Auto-Lock ─────────────────────────────────────────────────────────────

    private void StartAutoLockTimer()
    {
        _autoLockTimer?.Dispose();
        // Settings of 0 or below become 1 minute. The idle check runs every minute, starting one
        // minute after unlock.
        var minutes = Math.Max(1, _settings.AutoLockMinutes);
        _autoLockTimer = new System.Threading.Timer(_ =>
        {
            // A null key (already locked) makes the comparison false, so a locked vault is left
            // alone.
            if (_activeKey?.IsIdleExpired(TimeSpan.FromMinutes(minutes)) == true)
                LockVault();
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    // ── Rate Limiting ─────────────────────────────────────────────────────────

    private void RecordFailedAttempt()
    {
        // Only a successful unlock resets the counter. Failures from password unlock, auth-service
        // unlock and password change all add to the same count.
        _failedUnlockAttempts++;
        // Exponential back-off: 30s, 60s, 120s … capped at 1 hour.
        if (_failedUnlockAttempts >= 3)
        {
            // Back-off starts at the third failure. Attempt 3 gives 30 s, 4 gives 60 s, 5 gives
            // 120 s and 9 gives 1920 s. From attempt 10 (3840 s) the 3600 s cap applies; the
            // exponent stops at 7 so the product never overflows. Each further failure restarts
            // the window from now.
            var seconds = 30 * (int)Math.Pow(2, Math.Min(_failedUnlockAttempts - 3, 7));
            seconds = Math.Min(seconds, 3600);
            _unlockLockedOut = true;
            _lockoutUntil = DateTimeOffset.UtcNow.AddSeconds(seconds);
        }
    }

    // ── Events (dispatched to UI thread) ─────────────────────────────────────

    private void RaiseLocked()
    {
        if (_syncCtx is not null)
            _syncCtx.Post(_ => VaultLocked?.Invoke(this, EventArgs.Empty), null);
        else
            VaultLocked?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseUnlocked()
    {
        if (_syncCtx is not null)
            _syncCtx.Post(_ => VaultUnlocked?.Invoke(this, EventArgs.Empty), null);
        else
            VaultUnlocked?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseIncompleteSession(int count)
    {
        if (_syncCtx is not null)
            _syncCtx.Post(_ => IncompleteSessionDetected?.Invoke(this, count), null);
        else
            IncompleteSessionDetected?.Invoke(this, count);
    }

    // ── Guards ────────────────────────────────────────────────────────────────

    private void EnsureConnected()
    {
        // A storage object that has lost its connection is rejected the same as having none.
        if (_storage is null || !_storage.IsConnected)
            throw new InvalidOperationException("Not connected to NAS.");
    }

    private void EnsureUnlocked()
    {
        EnsureConnected();
        if (!IsUnlocked)
            throw new InvalidOperationException("Vault is locked. Authenticate first.");
    }

    /// <summary>
    /// Status is raised on the calling thread, not through _syncCtx, so handlers may run on the
    /// auto-lock timer or a pool thread.
    /// </summary>
    private void SetStatus(string msg)
        => StatusChanged?.Invoke(this, msg);

    // ── Dispose ───────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Repeat disposal does nothing.
        if (_disposed) return;
        _disposed = true;

        _autoLockTimer?.Dispose();
        // Locking before disconnecting releases the key even when no storage is connected.
        LockVault();

        if (_storage is not null)
            await DisconnectAsync();

        _ = _audit.LogAsync(AuditEvent.ServiceStopped);
        _audit.Dispose();
    }
}
