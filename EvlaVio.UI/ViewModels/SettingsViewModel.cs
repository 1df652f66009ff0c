/*
 * Backs the settings window with two independent sections. The license section starts from the
 * saved key and the license service's current status. It validates the typed fields, activates
 * through LicenseService, writes the key and an "Active" status into the vault settings and saves
 * them, then refreshes its own status text and the browser's banner. The connection section loads
 * the first saved NAS connection and, on save, replaces the whole connection list with one new
 * config; reconnecting uses what is saved, not unsaved edits in the fields.
 */
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.UI.Controls;

namespace EvlaVio.UI.ViewModels;

/// <summary>
/// Settings: License (activate or re-activate, as the setup wizard does) and NAS Connection (edit
/// the saved connection, save it, reconnect).
/// </summary>
public sealed partial class SettingsViewModel : BaseViewModel
{
    private readonly VaultService _vault;
    private readonly LicenseService _license;
    private readonly VaultBrowserViewModel _browser;

    // ── License ──────────────────────────────────────────────────────────────
    [ObservableProperty] private string _licenseStatusText = "";
    [ObservableProperty] private string _licenseKey = "";
    [ObservableProperty] private string _licenseName = "";
    [ObservableProperty] private string _licenseEmail = "";
    [ObservableProperty] private string _licenseCompany = "";

    // ── NAS connection ───────────────────────────────────────────────────────
    [ObservableProperty] private string _nasHost = "";
    [ObservableProperty] private string _nasShare = "";
    [ObservableProperty] private string _nasUsername = "";
    [ObservableProperty] private string _nasDomain = "WORKGROUP";
    [ObservableProperty] private string _nasVaultRoot = "evlavio";
    [ObservableProperty] private int _nasPort = 445;

    /// <summary>Left empty, the saved NAS password is kept.</summary>
    public RevealPasswordBox? NasPasswordBox { get; set; }

    public SettingsViewModel(VaultService vault, LicenseService license, VaultBrowserViewModel browser)
    {
        _vault = vault;
        _license = license;
        _browser = browser;

        // Only the key is restored from settings; name, email and company start empty and must be
        // typed again before activating.
        LicenseKey = vault.Settings.LicenseKey ?? "";
        ShowLicenseStatus();

        // Only the first saved connection is shown; with none, the fields keep their defaults
        // (domain WORKGROUP, root evlavio, port 445).
        if (vault.Settings.Connections.FirstOrDefault() is { } saved)
        {
            NasHost      = saved.Host;
            NasShare     = saved.ShareName;
            NasUsername  = saved.Username;
            NasDomain    = saved.Domain;
            NasVaultRoot = saved.VaultRoot;
            NasPort      = saved.Port;
        }
    }

    private void ShowLicenseStatus()
    {
        var info = _license.CurrentInfo;
        // Valid and ExpiringSoon dereference CurrentInfo with !, so they expect the service to
        // supply info for those statuses; any status not listed, Invalid among them, falls to the
        // last text.
        LicenseStatusText = _license.CurrentStatus switch
        {
            LicenseStatus.NotActivated => "Not activated.",
            LicenseStatus.Valid        => info!.IsPerpetual
                                              ? $"Active — {info.Customer} · perpetual"
                                              : $"Active — {info.Customer} · expires {info.ExpiryDate:dd MMM yyyy}",
            LicenseStatus.ExpiringSoon => $"Expires in {info!.DaysUntilExpiry} days ({info.ExpiryDate:dd MMM yyyy}).",
            LicenseStatus.InGrace      => "Expired — in the grace period. Renew now.",
            LicenseStatus.Expired      => "Expired. Re-activate to unlock the vault.",
            _                          => "Invalid or tampered with. Re-activate.",
        };
    }

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        ClearError();
        var key   = LicenseKey.Trim();
        var name  = LicenseName.Trim();
        var email = LicenseEmail.Trim();
        // The email check only looks for an '@'; company is optional and may stay empty.
        if (key.Length == 0 || name.Length == 0 || !email.Contains('@'))
        {
            SetError("Enter the license key, your name and a valid email address.");
            return;
        }

        IsBusy = true;
        StatusMessage = "Activating…";
        try
        {
            var (ok, msg) = await _license.ActivateAsync(key, name, email, LicenseCompany.Trim());
            // On refusal the service's own message is shown and nothing is saved; the finally
            // block still clears the status and busy flag.
            if (!ok) { SetError(msg); return; }
            _vault.Settings.LicenseKey    = key;
            _vault.Settings.LicenseStatus = "Active";
            await _vault.SaveSettingsAsync();
            ShowLicenseStatus();
            _browser.RefreshLicenseBanner();
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, "activating the license"));
        }
        finally
        {
            StatusMessage = "";
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveConnectionAsync()
    {
        ClearError();
        if (string.IsNullOrWhiteSpace(NasHost) || string.IsNullOrWhiteSpace(NasShare))
        {
            SetError("Host and share name are required.");
            return;
        }
        // The pattern rejects 0, negatives and anything above 65535, e.g. 70000.
        if (NasPort is < 1 or > 65535) { SetError("Port must be between 1 and 65535."); return; }

        // Read before the list is cleared below, so the old encrypted password can still be
        // carried into the new config.
        var previous = _vault.Settings.Connections.FirstOrDefault();
        // An empty password box, or no box attached, keeps the previous connection's encrypted
        // password, or an empty array if there is none; a typed password is encrypted with
        // ProtectedData for the current user.
        var password = NasPasswordBox?.Password ?? "";
        var config = new NasConnectionConfig
        {
            Host              = NasHost.Trim(),
            ShareName         = NasShare.Trim(),
            Username          = NasUsername.Trim(),
            Domain            = string.IsNullOrWhiteSpace(NasDomain) ? "WORKGROUP" : NasDomain.Trim(),
            VaultRoot         = string.IsNullOrWhiteSpace(NasVaultRoot) ? "evlavio" : NasVaultRoot.Trim(),
            Port              = NasPort,
            EncryptedPassword = password.Length > 0
                ? ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)
                : previous?.EncryptedPassword ?? [],
            DisplayName       = $"{NasHost.Trim()}\\{NasShare.Trim()}",
        };

        try
        {
            // Settings hold one connection at a time: the list is emptied and the new config added
            // before saving, so any other saved connections are dropped.
            _vault.Settings.Connections.Clear();
            _vault.Settings.Connections.Add(config);
            await _vault.SaveSettingsAsync();
            StatusMessage = "Connection saved.";
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, "saving settings"));
        }
    }

    [RelayCommand]
    private async Task ReconnectAsync()
    {
        ClearError();
        // Connects with the saved connection, so edits in the fields that were not saved are not
        // used.
        if (_vault.Settings.Connections.FirstOrDefault() is not { } saved)
        {
            SetError("Save a connection first.");
            return;
        }
        IsBusy = true;
        StatusMessage = "Connecting…";
        try
        {
            // Connecting does not unlock; the vault still needs its master password afterwards.
            await _vault.ConnectAsync(saved);
            StatusMessage = "Connected. Unlock the vault to continue.";
        }
        catch (Exception ex)
        {
            StatusMessage = "";
            SetError(ErrorTranslator.Translate(ex, "connecting to NAS"));
        }
        finally { IsBusy = false; }
    }
}
