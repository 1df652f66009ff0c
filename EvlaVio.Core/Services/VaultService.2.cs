/*
 * Coordinates a vault kept on an SMB share. ConnectAsync builds the storage and a VaultFileSystem;
 * the unlock methods derive a VaultKey and check it against vault.cfg; the file methods then
 * forward to the VaultFileSystem and write audit events. The state runs from disconnected
 * (_storage null) to connected but locked (_activeKey null) to unlocked, and public operations
 * check the state they need through EnsureConnected or EnsureUnlocked. Failed attempts on the
 * password, Windows Hello and password-change paths share one counter that drives a growing
 * lockout. An auto-lock timer locks an idle vault, and settings are merged into a JSON file under
 * the user's application data folder.
 */
using System.Text;
using System.Text.Json;
using EvlaVio.Core.Auth;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Models;
using EvlaVio.Core.Storage;
using EvlaVio.Core.Licensing;

namespace EvlaVio.Core.Services;

/// <summary>
/// High-level orchestrator: connects to NAS, authenticates, and delegates
/// all file operations to <see cref="VaultFileSystem"/>.
/// Handles state machine: Disconnected → Locked → Unlocked.
/// </summary>
public sealed class VaultService : IAsyncDisposable
{
    private readonly AuditLogger             _audit;
    private readonly PasswordAuthProvider    _passwordProvider;
    private readonly AuthService             _authService;
    /// <summary>
    /// Null until ConnectAsync succeeds and again after DisconnectAsync; EnsureConnected treats
    /// null or a dropped connection as not connected.
    /// </summary>
    private SmbStorage?                      _storage;
    /// <summary>
    /// Created only after the storage connects, and cleared together with _storage, so the `_vfs!`
    /// uses behind EnsureConnected rely on both being set together.
    /// </summary>
    private VaultFileSystem?                 _vfs;
    /// <summary>
    /// Non-null exactly while the vault is unlocked; IsUnlocked reads it, and LockVault clears it
    /// after handing it to _authService.Lock.
    /// </summary>
    private VaultKey?                        _activeKey;
    private AppSettings _settings = new();

    private System.Threading.Timer?          _autoLockTimer;
    private bool                             _disposed;
    /// <summary>
    /// Captured in the constructor, so the service must be built on the thread whose context should
    /// receive VaultLocked and VaultUnlocked.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _syncCtx;
    private static readonly string SettingsPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "VaultNX", "settings.json");

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    /// <summary>
    /// Shared by both unlock paths and the password change, and reset to zero only by a successful
    /// unlock.
    /// </summary>
    private int _failedUnlockAttempts;
    /// <summary>
    /// Stays true after the lockout time passes until the next successful unlock; IsUnlockLockedOut
    /// also compares against _lockoutUntil, so an expired lockout no longer blocks.
    /// </summary>
    private bool _unlockLockedOut;
    private DateTimeOffset _lockoutUntil;

    // Raise events on the UI thread, not the worker thread
    public event EventHandler?                            VaultLocked;
    public event EventHandler?                            VaultUnlocked;
    public event EventHandler<string>?                    StatusChanged;
    public event EventHandler<TransferProgress>?          TransferProgressChanged;
    public event EventHandler<string>?                    ErrorOccurred;

    public VaultService()
    {
        _syncCtx          = System.Threading.SynchronizationContext.Current;
        _audit            = new AuditLogger();
        _passwordProvider = new PasswordAuthProvider();
        _authService      = new AuthService(_passwordProvider);
    }

    public bool IsUnlocked  => _activeKey != null;
    public bool IsConnected => _storage?.IsConnected == true;
    public AppSettings Settings => _settings;
    public PasswordAuthProvider PasswordProvider => _passwordProvider;
    public INasStorage? Storage => _storage;
    /// <summary>Optional licensing gate. When set, vault operations are blocked on expired licenses.</summary>
    public LicenseService? LicenseService { get; set; }

    /// <summary>True while all unlock attempts are temporarily blocked due to too many failures.</summary>
    public bool IsUnlockLockedOut => _unlockLockedOut && DateTimeOffset.UtcNow < _lockoutUntil;
    /// <summary>
    /// Zero whenever no lockout is active; otherwise the time left, which the lockout messages
    /// print as whole seconds.
    /// </summary>
    public TimeSpan LockoutRemaining => IsUnlockLockedOut ? _lockoutUntil - DateTimeOffset.UtcNow : TimeSpan.Zero;

    /// <summary>
    /// Returns a user-facing message only for Expired or Invalid status. With no LicenseService
    /// set, or any other status, it returns null and the unlock proceeds.
    /// </summary>
    private string? GetLicenseBlockReason()
    {
        if (LicenseService is null) return null;
        return LicenseService.CurrentStatus switch
        {
            LicenseStatus.Expired => "Your license has expired. Renew it in Settings → License to unlock the vault.",
            LicenseStatus.Invalid => "License is invalid or has been tampered with. Re-activate in Settings → License.",
            _ => null,
        };
    }


    // ── Initialization ───────────────────────────────────────────────────────

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Settings are loaded before anything else, so later calls such as StartAutoLockTimer see
        // the stored values.
        await LoadSettingsAsync();
        await _audit.LogAsync(AuditEvent.ServiceStarted);
        SetStatus("VaultNX initialized.");
    }

    // ── NAS connection ───────────────────────────────────────────────────────

    public async Task ConnectAsync(NasConnectionConfig config, CancellationToken ct = default)
    {
        // Reconnecting first runs a full disconnect, which also locks any unlocked vault.
        if (_storage != null) await DisconnectAsync(ct);

        // Decrypt password from DPAPI-stored bytes
        var pwd = System.Security.Cryptography.ProtectedData.Unprotect(
            config.EncryptedPassword, null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // DPAPI with CurrentUser scope only decrypts bytes protected by the same Windows user. The
        // plain byte array is zeroed once the string has been built from it.
        var pwdStr = System.Text.Encoding.UTF8.GetString(pwd);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(pwd);

        _storage = new SmbStorage(
            config.Host, config.ShareName, config.VaultRoot,
            config.Username, pwdStr, config.Domain, config.Port);

        // Any failure during connect leaves both _storage and _vfs null, so the service returns to
        // the disconnected state before the exception is rethrown.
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
            // Only NasConnectionException is audited and raised through ErrorOccurred; other
            // exceptions are cleaned up the same way and rethrown silently.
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
        // Locks even when nothing is connected, so VaultLocked and the status message fire on
        // every call.
        LockVault();
        _vfs?.Dispose();
        _vfs = null;
        if (_storage != null)
        {
            await _storage.DisconnectAsync(ct);
            _storage.Dispose();
            _storage = null;
            // NasDisconnected is only audited when a storage object actually existed.
            await _audit.LogAsync(AuditEvent.NasDisconnected);
        }
        SetStatus("Disconnected from NAS.");
    }

    // ── Auth ─────────────────────────────────────────────────────────────────

    public async Task<bool> UnlockWithPasswordAsync(byte[] passwordBytes, CancellationToken ct = default)
    {
        // The checks run in a fixed order: connection, license, integrity, then lockout. A
        // locked-out user still sees license or integrity errors first, and none of these throws
        // counts as a failed attempt.
        EnsureConnected();
        var licenseBlock = GetLicenseBlockReason();
        if (licenseBlock is not null) throw new InvalidOperationException(licenseBlock);

        if (AppIntegrityChecker.IsCorrupted)
        {
            throw new InvalidOperationException("Application integrity compromised. Encryption and decryption are disabled.");
        }

        if (IsUnlockLockedOut)
            throw new InvalidOperationException($"Too many failed attempts. Try again in {LockoutRemaining.TotalSeconds:F0} seconds.");

        // Read vault.cfg
        var cfgBytes = await _storage!.ReadFileBytesAsync("vault.cfg", ct);
        // A missing vault.cfg, malformed JSON or bad Base64 in the salt or token surfaces as an
        // exception rather than a false return, and does not count toward the lockout.
        var cfg      = JsonSerializer.Deserialize<VaultConfig>(cfgBytes, _jsonOpts)
                       ?? throw new InvalidDataException("vault.cfg could not be deserialized.");

        byte[] salt = Convert.FromBase64String(cfg.Argon2Salt);

        SetStatus("Deriving vault key — please wait...");
        // The key derivation runs on the thread pool so the calling thread stays responsive while
        // it runs.
        var key = await Task.Run(() =>
        {
            return new VaultKey(passwordBytes, salt, cfg.EncryptedMek);
        }, ct);

        byte[] storedToken = Convert.FromBase64String(cfg.VerificationToken);
        // A wrong password returns false and counts toward the lockout; the derived key is
        // disposed because nothing else holds it.
        if (!key.VerifyAgainstToken(storedToken))
        {
            key.Dispose();
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Token mismatch");
            return false;
        }

        // V3 lazy migration, only for a key that passed the token check
        if (string.IsNullOrEmpty(cfg.EncryptedMek))
        {
            // The missing wrapped MEK is filled in and vault.cfg rewritten only after the token
            // check, so a wrong password never changes the file. If the write fails, the key is
            // disposed and the exception escapes without counting as a failed attempt.
            cfg.EncryptedMek = key.GetEncryptedMekBase64();
            var updatedCfgJson = JsonSerializer.Serialize(cfg, _jsonOpts);
            try
            {
                await _storage.WriteFileBytesAsync("vault.cfg", Encoding.UTF8.GetBytes(updatedCfgJson), ct);
            }
            catch
            {
                key.Dispose();
                throw;
            }
        }

        // A rejection by the file system is treated like a wrong password: the key is disposed and
        // the attempt counted.
        if (!await _vfs!.UnlockAsync(key, salt, cfg, ct))
        {
            key.Dispose();
            RecordFailedAttempt();
            return false;
        }

        // Success clears both the counter and the lockout flag, so the next failure starts again
        // from one.
        _failedUnlockAttempts = 0;
        _unlockLockedOut = false;

        // From here the service owns the key until LockVault.
        _activeKey = key;
        await _audit.LogAsync(AuditEvent.UnlockSuccess);
        SetStatus("Vault unlocked.");

        // L1: cleanup orphaned .partN temp dirs left by interrupted parallel uploads/downloads
        _ = Task.Run(() => _vfs.CleanupOrphanedPartsAsync(ct));

        // The timer starts before VaultUnlocked is raised, so the vault can auto-lock even if no
        // handler runs.
        StartAutoLockTimer();
        RaiseUnlocked();
        return true;
    }

    /// <summary>
    /// Changes the master password for the connected vault.
    /// Re-wraps the MEK with a new Argon2id key derived from <paramref name="newPassword"/>.
    /// Vault files are NOT re-encrypted — only the wrapping key changes.
    /// Caller is responsible for zeroing both byte arrays after this returns.
    /// </summary>
    public async Task<bool> ChangeMasterPasswordAsync(
        byte[] currentPassword, byte[] newPassword,
        CancellationToken ct = default)
    {
        // Unlike the unlock paths there is no license check here; the integrity and lockout checks
        // still apply.
        EnsureConnected();
        if (AppIntegrityChecker.IsCorrupted)
            throw new InvalidOperationException("Application integrity compromised. Encryption operations are disabled.");
        if (IsUnlockLockedOut)
            throw new InvalidOperationException($"Too many failed attempts. Try again in {LockoutRemaining.TotalSeconds:F0} seconds.");

        var cfgBytes = await _storage!.ReadFileBytesAsync("vault.cfg", ct);
        var cfg      = JsonSerializer.Deserialize<VaultConfig>(cfgBytes, _jsonOpts)
                       ?? throw new InvalidDataException("vault.cfg could not be deserialized.");

        byte[] salt = Convert.FromBase64String(cfg.Argon2Salt);

        // Verify the current password is correct
        using var oldKey = await Task.Run(() =>
        {
            return new VaultKey(currentPassword, salt, cfg.EncryptedMek);
        }, ct);

        byte[] storedToken = Convert.FromBase64String(cfg.VerificationToken);
        // A wrong current password throws instead of returning false, but it still counts toward
        // the lockout. The `using` on oldKey disposes it on every exit path.
        if (!oldKey.VerifyAgainstToken(storedToken))
        {
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Token mismatch during password change");
            throw new InvalidOperationException("Current password is incorrect.");
        }

        // Derive a new key from the new password with a fresh salt
        var newSalt = KeyDerivation.GenerateSalt();
        // The new key is derived from the old one with a new password and a salt fresh from
        // GenerateSalt, so the salt in vault.cfg changes on every password change.
        var newKey = await Task.Run(() => { return oldKey.CreateWithNewPassword(newPassword, newSalt); }, ct);
        try
        {
            // Update vault.cfg with new salt, re-wrapped MEK, and new verification token
            cfg.Argon2Salt           = Convert.ToBase64String(newSalt);
            cfg.EncryptedMek         = newKey.GetEncryptedMekBase64();
            cfg.VerificationToken    = Convert.ToBase64String(newKey.GetVerificationToken());
            var updatedCfgJson = System.Text.Json.JsonSerializer.Serialize(cfg, _jsonOpts);
            var tempCfg = "vault.cfg.tmp";
            // Writing to vault.cfg.tmp and then renaming over vault.cfg means the file is replaced
            // in one step instead of being rewritten in place.
            await _storage.WriteFileBytesAsync(tempCfg, System.Text.Encoding.UTF8.GetBytes(updatedCfgJson), ct);
            await _storage.RenameFileAsync(tempCfg, "vault.cfg", ct);

            await _audit.LogAsync(AuditEvent.PasswordChanged, "Master password changed successfully.");

            // Invalidate any WH-wrapped password stored for the old master password
            if (WindowsHelloSetupService.IsSetup)
                WindowsHelloSetupService.Disable();

            // Force locking so the next unlock uses the new password
            if (_activeKey != null)
                LockVault();

            // Only the temporary newKey is disposed in the finally block; the active key is
            // dropped through LockVault rather than updated to the new password.
            return true;
        }
        finally
        {
            newKey.Dispose();
        }
    }

    /// <summary>
    /// Attempts to unlock the vault using Windows Hello. Requires a prior <see cref="PasswordAuthProvider.EnableWindowsHelloUnlock"/> call.
    /// </summary>
    public async Task<bool> UnlockVaultAsync(CancellationToken ct = default)
    {
        // Same order of checks as the password unlock: connection, license, integrity, lockout.
        EnsureConnected();
        var licenseBlock = GetLicenseBlockReason();
        if (licenseBlock is not null) throw new InvalidOperationException(licenseBlock);

        if (AppIntegrityChecker.IsCorrupted)
        {
            throw new InvalidOperationException("Application integrity compromised. Encryption and decryption are disabled.");
        }

        if (IsUnlockLockedOut)
            throw new InvalidOperationException($"Too many failed attempts. Try again in {LockoutRemaining.TotalSeconds:F0} seconds.");

        // Read vault.cfg
        var cfgBytes = await _storage!.ReadFileBytesAsync("vault.cfg", ct);
        var cfg      = JsonSerializer.Deserialize<VaultConfig>(cfgBytes, _jsonOpts)
                       ?? throw new InvalidDataException("vault.cfg could not be deserialized.");

        byte[] salt = Convert.FromBase64String(cfg.Argon2Salt);

        SetStatus("Deriving vault key -- please wait...");
        // The salt is passed to the auth service, which returns a key or null; null counts as a
        // failed attempt.
        var key = await _authService.UnlockAsync(salt, ct);
        if (key == null)
        {
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Auth returned null");
            return false;
        }

        byte[] storedToken = Convert.FromBase64String(cfg.VerificationToken);
        if (!key.VerifyAgainstToken(storedToken))
        {
            key.Dispose();
            RecordFailedAttempt();
            await _audit.LogAsync(AuditEvent.UnlockFailed, "Token mismatch");
            return false;
        }

        // This unlock passes no VaultConfig and has no step that fills in a missing wrapped MEK;
        // the rest of the success and failure handling matches UnlockWithPasswordAsync.
        if (!await _vfs!.UnlockAsync(key, salt, ct))
        {
            key.Dispose();
            RecordFailedAttempt();
            return false;
        }

        _failedUnlockAttempts = 0;
        _unlockLockedOut = false;

        _activeKey = key;
        await _audit.LogAsync(AuditEvent.UnlockSuccess);
        SetStatus("Vault unlocked.");

        // L1: cleanup orphaned .partN temp dirs left by interrupted parallel uploads/downloads
        _ = Task.Run(() => _vfs.CleanupOrphanedPartsAsync(ct));

        StartAutoLockTimer();
        RaiseUnlocked();
        return true;
    }

    /// <summary>
    /// Fire-and-forget audit entry for callers outside the service, using the logger's synchronous
    /// Log method.
    /// </summary>
    public void AuditLog(AuditEvent ev, string? detail = null) => _audit.Log(ev, detail);

    /// <summary>
    /// Safe to call while already locked: each step checks for null, and the status message, audit
    /// entry and VaultLocked event are still produced every time.
    /// </summary>
    public void LockVault()
    {
        // The timer is stopped first so an auto-lock tick no longer fires against the state being
        // torn down.
        _autoLockTimer?.Dispose();
        _autoLockTimer = null;
        _vfs?.Lock();
        _authService.Lock(_activeKey);
        _activeKey = null;
        // The returned task is not awaited, so LockVault stays synchronous and can be called from
        // the timer callback.
        _audit.LogAsync(AuditEvent.VaultLocked);
        SetStatus("Vault locked.");
        RaiseLocked();
    }

    // ── File operations ───────────────────────────────────────────────────────

    public async Task<VaultEntry> UploadFileAsync(string localPath, string vaultFolder, CancellationToken ct = default)
    {
        EnsureUnlocked();
        SetStatus("Encrypting " + Path.GetFileName(localPath) + "...");
        try
        {
            // Any exception from the encryption or upload is audited as TransferFailed, reported
            // through the status, and then rethrown to the caller.
            var entry = await _vfs!.UploadFileAsync(localPath, vaultFolder, ct);
            // The audit records only the size, not the file name.
            await _audit.LogAsync(AuditEvent.FileUploaded, $"Size={entry.SizeFormatted}");
            SetStatus("Upload complete: " + entry.Name);
            return entry;
        }
        catch (Exception ex)
        {
            await _audit.LogAsync(AuditEvent.TransferFailed, "Upload failed: " + ex.Message);
            SetStatus("Upload failed: " + Path.GetFileName(localPath));
            throw;
        }
    }

    public async Task DownloadFileAsync(string entryId, string localPath, CancellationToken ct = default)
    {
        EnsureUnlocked();
        // The entry is looked up before the try, so an unknown id throws without a TransferFailed
        // audit entry.
        var entry = _vfs!.GetEntry(entryId);
        SetStatus("Downloading " + entry.Name + "...");
        try
        {
            await _vfs!.DownloadFileAsync(entryId, localPath, ct);
            await _audit.LogAsync(AuditEvent.FileDownloaded);
            SetStatus("Download complete: " + entry.Name);
            // The clear delay is floored at one second; for example, ClipboardClearSec 0 schedules
            // the clear after 1 second.
            if (_settings.ClipboardClear)
                SecureMemory.ScheduleClipboardClear(TimeSpan.FromSeconds(Math.Max(1, _settings.ClipboardClearSec)));
        }
        catch (Exception ex)
        {
            await _audit.LogAsync(AuditEvent.TransferFailed, "Download failed: " + ex.Message);
            SetStatus("Download failed: " + entry.Name);
            throw;
        }
    }

    public async Task DeleteFileAsync(string entryId, CancellationToken ct = default)
    {
        EnsureUnlocked();
        await _vfs!.DeleteFileAsync(entryId, ct);
        await _audit.LogAsync(AuditEvent.FileDeleted);
    }

    public async Task<VaultEntry> CreateFolderAsync(string name, string parentPath, CancellationToken ct = default)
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

    /// <summary>
    /// Passing null for path is forwarded unchanged to VaultFileSystem.ListFolder.
    /// </summary>
    public IReadOnlyList<VaultEntry> ListFolder(string? path = null)
    {
        EnsureUnlocked();
        return _vfs!.ListFolder(path);
    }

    public VaultEntry GetEntry(string entryId)
    {
        EnsureUnlocked();
        return _vfs!.GetEntry(entryId);
    }

    // ── Vault setup ──────────────────────────────────────────────────────────

    public async Task<bool> VaultExistsAsync(CancellationToken ct = default)
    {
        // Needs a connection but not an unlocked vault, so it can run before the first unlock to
        // choose between creating a vault and opening one.
        EnsureConnected();
        return await _vfs!.VaultExistsAsync(ct);
    }

    public async Task<IntegrityReport> VerifyDataIntegrityAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        return await _vfs!.VerifyDataIntegrityAsync(ct);
    }

    public async Task<IntegrityReport> VerifyCryptographicIntegrityAsync(IProgress<int> progress, CancellationToken ct = default)
    {
        EnsureConnected();
        return await _vfs!.VerifyCryptographicIntegrityAsync(progress, ct);
    }

    // ── Bulk operations ───────────────────────────────────────────────────────

    /// <summary>Encrypts and uploads a local folder (recursively) to <paramref name="vaultDestPath"/>.</summary>
    public async Task UploadFolderAsync(string localFolderPath, string vaultDestPath,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        // Only the connection is checked here, unlike the single-file methods, which also require
        // IsUnlocked.
        EnsureConnected();
        await _vfs!.UploadFolderAsync(localFolderPath, vaultDestPath, progress, ct);
    }

    /// <summary>Decrypts and downloads a vault folder (recursively) to a local path.</summary>
    public async Task DownloadFolderAsync(string vaultFolderPath, string localDestPath,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        EnsureConnected();
        await _vfs!.DownloadFolderAsync(vaultFolderPath, localDestPath, progress, ct);
    }

    /// <summary>Batch-downloads vault files in parallel with a unified speed/ETA aggregate.</summary>
    public async Task DownloadFilesAsync(IEnumerable<string> entryIds, string localDestDir,
        BulkTransferProgress progress, CancellationToken ct = default)
    {
        EnsureConnected();
        await _vfs!.DownloadFilesAsync(entryIds, localDestDir, progress, ct);
    }


    /// <summary>
    /// Creates a fresh vault on the NAS.
    /// Generates a random MEK, writes vault.cfg and vault.db.
    /// Caller must zero <paramref name="passwordBytes"/> after this returns.
    /// </summary>
    public async Task CreateVaultAsync(byte[] passwordBytes, CancellationToken ct = default)
    {
        EnsureConnected();
        // A new salt is generated per vault; the literal "NEW" takes the place where the unlock
        // paths pass cfg.EncryptedMek.
        byte[] salt = KeyDerivation.GenerateSalt();
        var key = await Task.Run(() =>
        {
            return new VaultKey(passwordBytes, salt, "NEW");
        }, ct);
        try
        {
            // Creating a vault leaves it unlocked with this key, so no separate unlock call is
            // needed afterwards.
            await _vfs!.CreateVaultAsync(key, salt, ct);
            _activeKey = key;
            await _audit.LogAsync(AuditEvent.VaultCreated);
            StartAutoLockTimer();
            RaiseUnlocked();
        }
        catch
        {
            // The key is disposed only if it was not yet adopted as _activeKey. A failure after
            // adoption, such as in the audit write, leaves the vault unlocked with the key still
            // in use.
            if (!ReferenceEquals(_activeKey, key)) key.Dispose();
            throw;
        }
    }

    // ── Settings ─────────────────────────────────────────────────────────────

    public async Task SaveSettingsAsync()
    {
        // Keys already in the file that AppSettings does not produce are kept, while keys it does
        // produce are overwritten. For example, a file holding {"foo":1,"autoLockMinutes":5} with
        // AutoLockMinutes 10 saves as foo 1 and autoLockMinutes 10 plus the other settings.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var dict = new Dictionary<string, JsonElement>();
        if (File.Exists(SettingsPath))
        {
            try
            {
                var existing = await File.ReadAllTextAsync(SettingsPath);
                using var doc = JsonDocument.Parse(existing);
                // Clone is needed because each JsonElement would otherwise point into a
                // JsonDocument that is disposed at the end of its block.
                foreach (var prop in doc.RootElement.EnumerateObject())
                    dict[prop.Name] = prop.Value.Clone();
            }
            catch { /* start fresh if corrupt */ }
        }
        var newJson = JsonSerializer.Serialize(_settings, _jsonOpts);
        using var newDoc = JsonDocument.Parse(newJson);
        foreach (var prop in newDoc.RootElement.EnumerateObject())
            dict[prop.Name] = prop.Value.Clone();
        // No naming policy is needed here: the dictionary keys are already camelCase from
        // _jsonOpts and are written as they are.
        var merged = JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
        var tempPath = SettingsPath + ".tmp";
        // Writing to a .tmp file and moving it over the old one means the settings file is
        // replaced in one step.
        await File.WriteAllTextAsync(tempPath, merged);
        File.Move(tempPath, SettingsPath, overwrite: true);
        await _audit.LogAsync(AuditEvent.SettingsChanged);
    }

    private async Task LoadSettingsAsync()
    {
        // A missing file keeps the defaults from the field initializer; unreadable JSON or a JSON
        // null also falls back to fresh defaults.
        if (!File.Exists(SettingsPath)) return;
        try
        {
            var json = await File.ReadAllTextAsync(SettingsPath);
            _settings = JsonSerializer.Deserialize<AppSettings>(json, _jsonOpts)
                        ?? new AppSettings();
        }
        catch
        {
            _settings = new AppSettings();
        }
    }

    // ── Auto-lock ────────────────────────────────────────────────────────────

    private void StartAutoLockTimer()
    {
        _autoLockTimer?.Dispose();
        // Values below one are raised to one, so AutoLockMinutes 0 gives a one-minute idle limit.
        // The value is captured here, so a later settings change only applies when the timer is
        // restarted.
        var minutes = Math.Max(1, _settings.AutoLockMinutes);
        // The first check comes after one minute and repeats every minute, so the vault locks up
        // to about a minute after the idle limit passes.
        _autoLockTimer = new System.Threading.Timer(_ =>
        {
            if (_activeKey?.IsIdleExpired(TimeSpan.FromMinutes(minutes)) == true)
                LockVault();
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    // H7: fail-closed lockout after repeated unlock failures (3 -> 30s, doubling to 1h).
    private void RecordFailedAttempt()
    {
        // Example: failures 1 and 2 only count; failure 3 locks for 30 s, failure 4 for 60 s,
        // failure 5 for 120 s. The exponent stops at 7 from failure 10 on, where 30 × 128 = 3840
        // is capped to 3600 s.
        _failedUnlockAttempts++;
        if (_failedUnlockAttempts >= 3)
        {
            var delay = 30 * (int)Math.Pow(2, Math.Min(_failedUnlockAttempts - 3, 7));
            delay = Math.Min(delay, 3600);
            _unlockLockedOut = true;
            _lockoutUntil = DateTimeOffset.UtcNow.AddSeconds(delay);
        }
    }

    /// <summary>
    /// Post queues the handler on the captured context and returns at once, so handlers run after
    /// the caller continues. With no context, the handlers run inline on the calling thread.
    /// </summary>
    private void RaiseLocked()
    {
        // Marshal to the UI thread if posting via synchronization context
        if (_syncCtx != null) _syncCtx.Post(_ => VaultLocked?.Invoke(this, EventArgs.Empty), null);
        else VaultLocked?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseUnlocked()
    {
        if (_syncCtx != null) _syncCtx.Post(_ => VaultUnlocked?.Invoke(this, EventArgs.Empty), null);
        else VaultUnlocked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Both a null storage and one that reports itself disconnected are rejected with the same
    /// message.
    /// </summary>
    private void EnsureConnected()
    {
        if (_storage == null || !_storage.IsConnected)
            throw new InvalidOperationException("Not connected to NAS.");
    }

    private void EnsureUnlocked()
    {
        EnsureConnected();
        if (!IsUnlocked)
            throw new InvalidOperationException("Vault is locked. Authenticate first.");
    }

    /// <summary>
    /// StatusChanged is not marshalled: handlers run on whatever thread calls SetStatus, including
    /// pool threads after awaits.
    /// </summary>
    private void SetStatus(string msg) => StatusChanged?.Invoke(this, msg);

    // ── Disposal ─────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // The flag is set before any teardown, so a second call returns at once even if the first
        // one is still running.
        if (_disposed) return;
        _disposed = true;
        _autoLockTimer?.Dispose();
        LockVault();
        // DisconnectAsync runs only when storage still exists; it locks once more and then
        // releases the connection.
        if (_storage != null) await DisconnectAsync();
        _audit.LogAsync(AuditEvent.ServiceStopped);
        _audit.Dispose();
    }
}
