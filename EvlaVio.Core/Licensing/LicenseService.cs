/*
 * Keeps a seat licence activation in settings.json and reports its status. LoadAsync reads the
 * stored value from its own key, base64-decodes it, unprotects it for the current user and
 * deserializes it. ActivateAsync posts the key to the licence server and, on acceptance, stores
 * the activation before updating the shared CurrentStatus and CurrentInfo. Until LoadAsync or a
 * successful activation runs, these read NotActivated and null. StatusOf turns the expiry date
 * into a status, and every write rewrites only the activation key, going through a temporary file.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvlaVio.Core.Services;

namespace EvlaVio.Core.Licensing;

/// <summary>
/// The seat licence. Activation asks the licence server; the activation it returns is kept in
/// settings.json under a key of its own, protected with ProtectedData, beside the keys VaultService
/// writes. No activation reads NotActivated; one that no longer unprotects or parses reads Invalid;
/// otherwise its expiry date gives Valid, ExpiringSoon, InGrace or Expired.
/// </summary>
public sealed class LicenseService
{
    private const string ActivationKey = "licenseActivation";
    private static readonly byte[] Entropy = "EvlaVio-License-v1"u8.ToArray();
    public const int ExpiringSoonDays = 30;
    /// <summary>
    /// After the expiry date passes, the licence reads InGrace for these 14 days and Expired only
    /// after that.
    /// </summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(14);
    /// <summary>
    /// The client is shared across calls. Its 20-second timeout surfaces as a
    /// TaskCanceledException, which ActivateAsync turns into the unreachable-server message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly string _settingsPath;
    private readonly string _serverUrl;
    private readonly Action<AuditEvent, string?> _auditLog;

    public LicenseStatus CurrentStatus { get; private set; } = LicenseStatus.NotActivated;
    public LicenseInfo? CurrentInfo { get; private set; }

    public LicenseService(string settingsPath, string serverUrl, Action<AuditEvent, string?> auditLog)
    {
        _settingsPath = settingsPath;
        _serverUrl    = serverUrl;
        _auditLog     = auditLog;
    }

    /// <summary>Reads the stored activation and sets CurrentStatus and CurrentInfo.</summary>
    public async Task LoadAsync()
    {
        var settings = await ReadSettingsAsync();
        CurrentInfo = null;
        // Settings come back null when the file is missing, is not JSON, or has a root that is not
        // an object; that case and a missing key both mean NotActivated.
        if (settings?[ActivationKey] is not { } stored)
        {
            CurrentStatus = LicenseStatus.NotActivated;
            return;
        }
        try
        {
            // A non-string node makes GetValue throw InvalidOperationException, and bad base64
            // throws FormatException; both are caught below and give Invalid.
            var json = ProtectedData.Unprotect(Convert.FromBase64String(stored.GetValue<string>()),
                Entropy, DataProtectionScope.CurrentUser);
            // A stored JSON literal null deserializes to null, so it is turned into a
            // JsonException to reach Invalid as well.
            CurrentInfo = JsonSerializer.Deserialize<LicenseInfo>(json) ?? throw new JsonException("Empty activation.");
            CurrentStatus = StatusOf(CurrentInfo);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException
                                       or JsonException or InvalidOperationException)
        {
            CurrentInfo = null;
            CurrentStatus = LicenseStatus.Invalid;
        }
    }

    /// <summary>
    /// Asks the licence server to activate the key. A refusal or an unreachable server returns
    /// false with a message for the user and changes nothing.
    /// </summary>
    public async Task<(bool Success, string Message)> ActivateAsync(string key, string name, string email, string company)
    {
        ActivationReply? reply;
        try
        {
            // Trailing slashes are trimmed from the server URL so the API path is not joined with
            // a double slash. The machine name is sent with the request.
            using var response = await Http.PostAsJsonAsync(_serverUrl.TrimEnd('/') + "/api/v1/activate",
                new ActivationRequest(key, name, email, company, Environment.MachineName));
            // The reply is read before the status check so that a refusal's own message can be
            // shown.
            reply = await ReadReplyAsync(response);
            // Success needs both a success status code and Activated true. Otherwise the server's
            // non-empty message is returned, or failing that a message built around the numeric
            // status code, such as 403.
            if (!response.IsSuccessStatusCode || reply is not { Activated: true })
                return (false, reply?.Message is { Length: > 0 } refusal
                    ? refusal
                    : $"The licence server refused the activation ({(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "Could not reach the licence server. Check your internet connection and try again.");
        }

        // The reply cannot be null here, because the check above returned for anything that was
        // not Activated true. Missing names fall back to the name the user entered, and a null
        // ExpiryDate makes the licence perpetual.
        var info = new LicenseInfo
        {
            LicenseKey  = key,
            Customer    = reply.Customer ?? name,
            DisplayName = reply.DisplayName ?? name,
            Email       = email,
            Company     = company,
            ActivatedAt = DateTimeOffset.UtcNow,
            ExpiryDate  = reply.ExpiryDate,
        };
        // Storing comes first, so if the write throws, the exception propagates and the in-memory
        // state and audit log stay unchanged.
        await StoreAsync(info);
        CurrentInfo = info;
        CurrentStatus = StatusOf(info);
        _auditLog(AuditEvent.LicenseActivated, $"Customer={info.Customer}");
        return (true, "License activated.");
    }

    /// <summary>
    /// Two worked cases: an expiry 10 days ago is past the expiry but within the grace period,
    /// giving InGrace. An expiry 20.5 days ahead floors to 20 days, which is under 30, giving
    /// ExpiringSoon.
    /// </summary>
    private static LicenseStatus StatusOf(LicenseInfo info)
    {
        if (info.ExpiryDate is not { } expiry) return LicenseStatus.Valid;
        var now = DateTimeOffset.UtcNow;
        if (now > expiry + GracePeriod) return LicenseStatus.Expired;
        if (now > expiry) return LicenseStatus.InGrace;
        return info.DaysUntilExpiry < ExpiringSoonDays ? LicenseStatus.ExpiringSoon : LicenseStatus.Valid;
    }

    private static async Task<ActivationReply?> ReadReplyAsync(HttpResponseMessage response)
    {
        // A body that is not valid JSON or has an unsupported content type yields null instead of
        // an exception.
        try { return await response.Content.ReadFromJsonAsync<ActivationReply>(); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }

    // ── settings.json: only our own key is changed ────────────────────────────

    private async Task<JsonObject?> ReadSettingsAsync()
    {
        if (!File.Exists(_settingsPath)) return null;
        try { return JsonNode.Parse(await File.ReadAllTextAsync(_settingsPath)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private async Task StoreAsync(LicenseInfo info)
    {
        // When the existing file cannot be parsed as an object, a new object is used, so the
        // written file then holds only the activation key.
        var settings = await ReadSettingsAsync() ?? new JsonObject();
        var sealedInfo = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(info),
            Entropy, DataProtectionScope.CurrentUser);
        settings[ActivationKey] = Convert.ToBase64String(sealedInfo);

        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // Writing to a temporary file and moving it over the original means an interrupted write
        // leaves the previous settings.json whole.
        var tmp = _settingsPath + ".tmp";
        await File.WriteAllTextAsync(tmp, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _settingsPath, overwrite: true);
    }

    private sealed record ActivationRequest(string LicenseKey, string Name, string Email, string Company, string Machine);

    private sealed record ActivationReply(bool Activated, string? Message, string? Customer,
        string? DisplayName, DateTimeOffset? ExpiryDate);
}
