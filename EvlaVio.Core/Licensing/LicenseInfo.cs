using System.Text.Json.Serialization;

namespace EvlaVio.Core.Licensing;

/// <summary>The activation the licence server returned, as kept (protected) in settings.json.</summary>
public sealed class LicenseInfo
{
    public string LicenseKey { get; set; } = "";
    public string Customer { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Company { get; set; } = "";
    public DateTimeOffset ActivatedAt { get; set; }
    /// <summary>Null for a perpetual licence.</summary>
    public DateTimeOffset? ExpiryDate { get; set; }

    [JsonIgnore] public bool IsPerpetual => ExpiryDate is null;

    /// <summary>Whole days left before expiry, negative once past it.</summary>
    [JsonIgnore] public int DaysUntilExpiry =>
        ExpiryDate is { } expiry ? (int)Math.Floor((expiry - DateTimeOffset.UtcNow).TotalDays) : int.MaxValue;
}
