namespace EvlaVio.Core.Licensing;

/// <summary>
/// Describes the activation state of the vault seat license.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Order matters only if values are persisted or compared numerically; adding states at the end
    /// keeps existing numbers.
    /// </summary>
    NotActivated,   // no token — first run
    Valid,          // token is present, unexpired, and verified
    ExpiringSoon,   // valid but expires soon
    InGrace,        // expired but within the grace window
    Expired,        // past grace — hard block
    Invalid         // verification failed (tampered token file)
}
