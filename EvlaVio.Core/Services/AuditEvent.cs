/*
 * Names the kinds of event that can be audited: vault unlock and lock, file and folder changes,
 * transfers, service and NAS connection state, licensing, crashes and integrity checks.
 */
namespace EvlaVio.Core.Services;

/// <summary>
/// Members take implicit numbers from zero in declaration order, so inserting or reordering one
/// changes the number of every member after it.
/// </summary>
public enum AuditEvent
{
    UnlockSuccess,
    UnlockFailed,
    VaultLocked,
    FileUploaded,
    FileDownloaded,
    TransferFailed,
    FileDeleted,
    FolderCreated,
    FolderDeleted,
    EntryRenamed,
    PasswordChanged,
    VaultCreated,
    SettingsChanged,
    ServiceStarted,
    ServiceStopped,
    NasConnected,
    NasDisconnected,
    NasConnectionFailed,
    // Licensing
    LicenseActivated,
    LicenseDeactivated,
    LicenseCheckin,
    // Security hardening
    AppCrash,
    AppIntegrityCheck,
}
