/*
 * Runs a setup wizard as a view model: an optional license step, then the NAS connection,
 * master-password vault creation and a file round-trip test. CurrentStep is the shared state.
 * NextStep sends control to the handler for the current step, and each handler moves CurrentStep
 * forward only after its checks and its VaultService call succeed. Passwords are read from
 * RevealPasswordBox instances that the view assigns, so those must be set before the commands that
 * read them run. The connection, license key and status go into VaultService.Settings and are
 * saved with SaveSettingsAsync, and SetupCompleted is raised once the vault is created.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;
using EvlaVio.UI.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EvlaVio.UI.ViewModels;

/// <summary>
/// Setup wizard:
///   Step 1 — License (skipped silently when no LicenseService has been wired)
///   Step 2 — NAS connection (SMB / TCP only)
///   Step 3 — Create new vault
///   Step 4 — Test upload round-trip
/// </summary>
public sealed partial class VaultSetupViewModel : BaseViewModel
{
    /// <summary>
    /// Every step handler works through this service: connecting, creating the vault, moving files
    /// and saving settings.
    /// </summary>
    private readonly VaultService _vault;

    // ── Step tracking ────────────────────────────────────────────────────────
    [ObservableProperty] private int _currentStep = 1;
    /// <summary>
    /// Stays at 4 when a license service is present; the constructor drops it to 3 without one,
    /// since step 1 is then unreachable.
    /// </summary>
    [ObservableProperty] private int _totalSteps  = 4;

    /// <summary>
    /// Optional license service so the wizard can activate a
    /// license key and display the result. When null the license step is
    /// skipped and CurrentStep starts at 2.
    /// </summary>
    private readonly LicenseService? _license;

    // ── Step 1: License ───────────────────────────────────────────────────────
    [ObservableProperty] private string _licenseKey            = "";
    [ObservableProperty] private string _licenseRegistrantName  = "";
    [ObservableProperty] private string _licenseRegistrantEmail = "";
    [ObservableProperty] private string _licenseRegistrantComp  = "";
    [ObservableProperty] private string _licenseStatusText      = "";
    /// <summary>
    /// Step1LicenseAsync checks this flag, so the wizard leaves step 1 only after it turns true.
    /// </summary>
    [ObservableProperty] private bool   _licenseActivated       = false;
    [ObservableProperty] private bool   _licenseError           = false;
    [ObservableProperty] private string _licenseExpiryText      = "";
    [ObservableProperty] private bool   _licenseExpiringSoon    = false;
    [ObservableProperty] private string _licenseExpiryWarning  = "";

    /// <summary>
    /// True when key, name and email are non-empty and the email contains an '@'.
    /// </summary>
    public bool CanActivate =>
        !string.IsNullOrWhiteSpace(LicenseKey) &&
        !string.IsNullOrWhiteSpace(LicenseRegistrantName) &&
        !string.IsNullOrWhiteSpace(LicenseRegistrantEmail) &&
        LicenseRegistrantEmail.Contains('@');

    /// <summary>
    /// CanActivate is computed rather than stored, so each field it reads raises its change
    /// notification here; the company field is optional and has no such hook.
    /// </summary>
    partial void OnLicenseKeyChanged(string value)              => OnPropertyChanged(nameof(CanActivate));
    partial void OnLicenseRegistrantNameChanged(string value)   => OnPropertyChanged(nameof(CanActivate));
    partial void OnLicenseRegistrantEmailChanged(string value)  => OnPropertyChanged(nameof(CanActivate));

    // ── Step 2: NAS ───────────────────────────────────────────────────────────
    [ObservableProperty] private string _nasHost      = "";
    [ObservableProperty] private string _nasShare     = "";
    [ObservableProperty] private string _nasUsername  = "";
    [ObservableProperty] private string _nasDomain    = "WORKGROUP";
    [ObservableProperty] private string _nasVaultRoot = "evlavio";
    /// <summary>
    /// 445 is the usual SMB port. Step2ConnectAsync rejects values outside 1–65535, but
    /// TestConnectionAsync does not check the port.
    /// </summary>
    [ObservableProperty] private int    _nasPort      = 445;

    /// <summary>
    /// The view sets this box; when it is null or empty, BuildConfig stores an empty encrypted
    /// password.
    /// </summary>
    public RevealPasswordBox? NasPasswordBox { get; set; }

    /// <summary>
    /// The test command and the Next handler both write NasConnected; only NasTestSuccess and
    /// NasTestFailed are meant to be shown as mutually exclusive outcomes.
    /// </summary>
    [ObservableProperty] private bool   _nasConnected;
    [ObservableProperty] private string _nasTestStatus = "";
    [ObservableProperty] private bool   _nasTestSuccess;
    [ObservableProperty] private bool   _nasTestFailed;

    // ── Step 3: Create new vault ─────────────────────────────────────────────
    [ObservableProperty] private int    _passwordStrength;
    /// <summary>
    /// Only OnPasswordChanged writes these two values, so Step3CreateVaultAsync's minimum-strength
    /// check depends on the view calling it whenever the password changes.
    /// </summary>
    [ObservableProperty] private string _passwordStrengthLabel = "Enter a password";
    [ObservableProperty] private bool   _setupComplete;
    /// <summary>
    /// Turned on when the wizard moves past its first step, and turned off for good once the vault
    /// exists.
    /// </summary>
    [ObservableProperty] private bool   _showBack;

    // ── Step 4: Test upload round-trip ───────────────────────────────────────
    [ObservableProperty] private string _testFilePath = "";
    [ObservableProperty] private string _testFileStatus = "No file selected.";
    [ObservableProperty] private bool   _testFileRunning;
    [ObservableProperty] private bool   _testFileSuccess;
    [ObservableProperty] private bool   _testFileFailed;

    // PasswordBoxes can't be bound directly — exposed as properties here
    // and set by the view's code-behind.
    public RevealPasswordBox? NewPasswordBox     { get; set; }
    public RevealPasswordBox? ConfirmPasswordBox { get; set; }

    /// <summary>Raised when the wizard finishes and the vault is created.</summary>
    public event EventHandler? SetupCompleted;

    /// <summary>
    /// licenseService is optional; its presence decides where the wizard starts and how many steps
    /// it reports.
    /// </summary>
    public VaultSetupViewModel(VaultService vault, LicenseService? licenseService = null)
    {
        _vault   = vault;
        _license = licenseService;

        // Skip the dedicated license step when no LicenseService was wired up.
        if (_license is null)
        {
            // Starting at 2 keeps PreviousStep's lower bound and the Next dispatcher consistent
            // with the missing license step.
            CurrentStep = 2;
            TotalSteps  = 3;
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // Commands
    // ────────────────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // Only host and share are checked here; Step2ConnectAsync also requires the vault folder
        // and a valid port before it connects.
        if (string.IsNullOrWhiteSpace(NasHost))  { NasTestStatus = "Host / IP is required.";   NasTestSuccess = false; NasTestFailed = true; return; }
        if (string.IsNullOrWhiteSpace(NasShare)) { NasTestStatus = "Share name is required.";  NasTestSuccess = false; NasTestFailed = true; return; }

        IsBusy = true;
        NasTestStatus  = "Testing connection...";
        NasTestSuccess = false;
        NasTestFailed  = false;
        // Earlier errors are cleared so a stale message does not sit next to the new test result.
        ClearError();

        try
        {
            var config = BuildConfig();
            // A successful test sets NasConnected but neither saves the connection nor advances;
            // both happen only in Step2ConnectAsync.
            await _vault.ConnectAsync(config);
            NasTestStatus  = $"Connected to \\\\{NasHost}\\{NasShare} successfully.";
            NasTestSuccess = true;
            NasTestFailed  = false;
            NasConnected   = true;
        }
        catch (Exception ex)
        {
            NasTestStatus  = "Connection failed: " + ex.Message;
            NasTestSuccess = false;
            NasTestFailed  = true;
            NasConnected   = false;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task NextStepAsync()
    {
        // Steps 1 to 3 each have a handler; at any other step the command only clears the error.
        ClearError();
        if      (CurrentStep == 1) await Step1LicenseAsync();
        else if (CurrentStep == 2) await Step2ConnectAsync();
        else if (CurrentStep == 3) await Step3CreateVaultAsync();
    }

    [RelayCommand]
    private void PreviousStep()
    {
        // Example: without a license service minStep is 2, so from step 3 Back returns to 2 and
        // ShowBack becomes false.
        var minStep = _license is null ? 2 : 1;
        if (CurrentStep > minStep) { CurrentStep--; ShowBack = CurrentStep > minStep; }
    }

    /// <summary>
    /// Activates the license key entered on the wizard's license step.
    /// On success the expiry info lights up; on failure the error is shown inline.
    /// </summary>
    [RelayCommand]
    private async Task ActivateLicenseInWizardAsync()
    {
        LicenseError      = false;
        LicenseStatusText = "";

        // Validation runs on trimmed values, so " a@b " passes as "a@b"; the company is trimmed
        // but may stay empty.
        var key       = LicenseKey.Trim();
        var name      = LicenseRegistrantName.Trim();
        var email     = LicenseRegistrantEmail.Trim();
        var comp      = LicenseRegistrantComp.Trim();

        if (string.IsNullOrEmpty(key))
        {
            LicenseStatusText = "Please enter your license key.";
            LicenseError = true;
            return;
        }
        if (string.IsNullOrEmpty(name))
        {
            LicenseStatusText = "Your name is required.";
            LicenseError = true;
            return;
        }
        if (string.IsNullOrEmpty(email) || !email.Contains('@'))
        {
            LicenseStatusText = "A valid email address is required.";
            LicenseError = true;
            return;
        }

        // With no license service the key is never checked; the step is marked activated and the
        // status reports trial mode.
        if (_license is null)
        {
            // No license service wired — accept as-is.
            LicenseActivated  = true;
            LicenseStatusText = "License service unavailable — continuing in trial mode.";
            LicenseError      = false;
            return;
        }

        IsBusy            = true;
        LicenseStatusText = "Activating…";

        try
        {
            // ActivateAsync reports rejection through ok and msg; only thrown exceptions reach the
            // catch below.
            var (ok, msg) = await _license.ActivateAsync(key, name, email, comp);
            if (ok)
            {
                LicenseActivated = true;
                LicenseError     = false;
                // Persist the key in settings.
                _vault.Settings.LicenseKey    = key;
                _vault.Settings.LicenseStatus = "Active";
                await _vault.SaveSettingsAsync();
                // Replaces the "Activating…" text with the registrant and expiry details.
                ApplyExpiryDisplay();
            }
            else
            {
                LicenseStatusText = msg;
                LicenseError      = true;
                LicenseActivated  = false;
            }
        }
        catch (Exception ex)
        {
            LicenseStatusText = ex.Message;
            LicenseError      = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyExpiryDisplay()
    {
        // When the service has no current info, a plain "Activated." status is shown and every
        // expiry field is cleared.
        var info = _license?.CurrentInfo;
        if (info is null) { LicenseStatusText = "Activated."; LicenseExpiryText = ""; LicenseExpiringSoon = false; LicenseExpiryWarning = ""; return; }

        // Shows DisplayName, falling back to Customer when DisplayName is blank.
        var who = !string.IsNullOrWhiteSpace(info.DisplayName) ? info.DisplayName : info.Customer;
        LicenseStatusText = $"Activated — {who}";

        if (info.IsPerpetual)
        {
            LicenseExpiryText    = "Perpetual license · No expiry";
            LicenseExpiringSoon  = false;
            LicenseExpiryWarning = "";
            return;
        }

        LicenseExpiryText   = $"License expires: {info.ExpiryDate:dd MMM yyyy}";
        int days            = info.DaysUntilExpiry;
        // The warning needs days in [0, ExpiringSoonDays): 0 still warns, a negative count does
        // not. Example: days 1 gives "Expires in 1 day", days 3 gives "Expires in 3 days".
        LicenseExpiringSoon = days >= 0 && days < LicenseService.ExpiringSoonDays;
        LicenseExpiryWarning = LicenseExpiringSoon
            ? $"⚠  Expires in {days} day{(days == 1 ? "" : "s")} — please renew before then."
            : "";
    }

    // ────────────────────────────────────────────────────────────────────────
    // Step handlers
    // ────────────────────────────────────────────────────────────────────────

    private Task Step1LicenseAsync()
    {
        // If no license service is wired, the step is skipped.
        if (_license is null || LicenseActivated)
        {
            // Step 1 advances when there is no license service or activation has succeeded.
            CurrentStep = 2;
            ShowBack    = true;
            return Task.CompletedTask;
        }

        // The step stays at 1; the error asks the user to activate first.
        SetError("Please activate your license before continuing.");
        return Task.CompletedTask;
    }

    private async Task Step2ConnectAsync()
    {
        // Checks run in order and stop at the first failure; only that first message is shown.
        if (string.IsNullOrWhiteSpace(NasHost))      { SetError("Host / IP address is required.");            return; }
        if (string.IsNullOrWhiteSpace(NasShare))     { SetError("Share name is required.");                   return; }
        if (string.IsNullOrWhiteSpace(NasVaultRoot)) { SetError("Vault folder name is required (e.g. \"evlavio\")."); return; }
        // A relational pattern: either bound fails the check, so only 1–65535 passes.
        if (NasPort is < 1 or > 65535)               { SetError("Port must be between 1 and 65535.");        return; }

        IsBusy = true;
        NasTestStatus = "Connecting...";
        NasTestFailed = false;

        try
        {
            var config = BuildConfig();
            await _vault.ConnectAsync(config);
            NasConnected               = true;
            NasTestStatus              = "Connected!";
            NasTestSuccess             = true;

            // Save this connection to settings
            _vault.Settings.Connections.Clear();
            _vault.Settings.Connections.Add(config);
            await _vault.SaveSettingsAsync();

            // The step advances only after the connection and the settings save have both
            // succeeded; an exception in either keeps the wizard on step 2.
            CurrentStep = 3;
            ShowBack    = true;
        }
        catch (Exception ex)
        {
            // Failure goes to the shared error slot through SetError, and the inline status is
            // blanked.
            NasTestStatus  = "";
            NasTestSuccess = false;
            NasTestFailed  = true;
            SetError("Could not connect: " + ex.Message);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void BrowseTestFile()
    {
        // ShowDialog returns bool?, so "== true" treats both cancel and null as no selection.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Select any small file to test with",
            Filter = "All files (*.*)|*.*",
        };
        if (dlg.ShowDialog() == true)
        {
            TestFilePath   = dlg.FileName;
            TestFileStatus = $"Ready to test: {System.IO.Path.GetFileName(TestFilePath)}";
            // Clears the previous result so the old outcome is not shown for the new file.
            TestFileSuccess = false;
            TestFileFailed  = false;
        }
    }

    /// <summary>
    /// End-to-end round-trip: copy the chosen file to %TEMP%, upload it
    /// (encrypt + push), then download and decrypt into a second %TEMP% path,
    /// then SHA-256 both sides to prove they match. Deletes the uploaded copy
    /// afterwards so it doesn't clutter the vault.
    /// </summary>
    [RelayCommand]
    private async Task RunFileTestAsync()
    {
        // Requires a selected path that still exists on disk; otherwise the failure is flagged and
        // nothing runs.
        var src = TestFilePath;
        if (string.IsNullOrEmpty(src) || !System.IO.File.Exists(src))
        {
            TestFileStatus = "Please select a test file first.";
            TestFileFailed = true;
            return;
        }

        TestFileRunning = true;
        TestFileSuccess = false;
        TestFileFailed  = false;
        TestFileStatus  = "Encrypting and uploading...";

        // The download target gets a GUID so each run writes a new path; it keeps the source
        // extension.
        var tmpOut = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        $"__vaultnx_test_{Guid.NewGuid()}{System.IO.Path.GetExtension(src)}");
        // We stage a copy so the user's original stays untouched.
        var tmpUpload = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                            "__vaultnx_setup_test" + System.IO.Path.GetExtension(src));

        try
        {
            byte[] srcHash;
            using (var s = System.IO.File.OpenRead(src))
                srcHash = System.Security.Cryptography.SHA256.HashData(s);

            // The staging path is fixed, so overwrite: true replaces any copy left from an earlier
            // run.
            System.IO.File.Copy(src, tmpUpload, overwrite: true);

            TestFileStatus = "Uploading…";
            // The file is uploaded to the vault root "/". The returned entry's Id then drives both
            // the download and the delete.
            var entry = await _vault.UploadFileAsync(tmpUpload, "/");

            TestFileStatus = "Downloading and verifying…";
            await _vault.DownloadFileAsync(entry.Id, tmpOut);

            byte[] downHash;
            using (var s = System.IO.File.OpenRead(tmpOut))
                downHash = System.Security.Cryptography.SHA256.HashData(s);

            // Byte-wise comparison of the two SHA-256 digests, one taken before upload and one
            // after download.
            var match = srcHash.AsSpan().SequenceEqual(downHash);

            // Clean up the uploaded test file — don't leave junk in the vault.
            try { await _vault.DeleteFileAsync(entry.Id); } catch { }

            // The vault copy is deleted before the result is reported, and delete errors are
            // swallowed, so the verdict depends on the hashes alone.
            if (match)
            {
                TestFileSuccess = true;
                TestFileStatus  = $"✓ Round-trip verified — {System.IO.Path.GetFileName(TestFilePath)} encrypted, uploaded, decrypted and matches exactly.";
            }
            else
            {
                TestFileFailed = true;
                TestFileStatus = "Hash mismatch after round-trip. Please re-run Vault → Integrity Check.";
            }
        }
        catch (NasConnectionException ex)
        {
            TestFileFailed = true;
            TestFileStatus = ErrorTranslator.Translate(ex, "file test");
        }
        catch (Exception ex)
        {
            TestFileFailed = true;
            TestFileStatus = ErrorTranslator.Translate(ex, "file test");
        }
        finally
        {
            TestFileRunning = false;
            // Both temp files are removed on every path, and their errors are swallowed so a
            // cleanup failure cannot replace the status text.
            try { if (System.IO.File.Exists(tmpOut))    System.IO.File.Delete(tmpOut);    } catch { }
            try { if (System.IO.File.Exists(tmpUpload)) System.IO.File.Delete(tmpUpload); } catch { }
        }
    }

    private async Task Step3CreateVaultAsync()
    {
        // Checks run in order: presence of the password, presence of the confirmation, a match
        // between them, then strength.
        if (NewPasswordBox is null     || NewPasswordBox.SecurePassword.Length == 0)
        { SetError("Please enter a master password."); return; }
        if (ConfirmPasswordBox is null || ConfirmPasswordBox.SecurePassword.Length == 0)
        { SetError("Please confirm your master password."); return; }
        if (!SecurePasswordsMatch(NewPasswordBox, ConfirmPasswordBox))
        { SetError("Passwords do not match."); return; }
        // Example: "abcdefgh" scores 30 (20 for length plus 10 for lowercase) and is rejected;
        // "Abcdefgh" scores 45 and passes.
        if (PasswordStrength < 40)
        { SetError("Password is too weak. Use at least 12 mixed characters."); return; }

        IsBusy        = true;
        StatusMessage = "Creating vault (this may take a few seconds)...";

        try
        {
            // The password is read out of the SecureString as chars and converted to bytes for
            // CreateVaultAsync.
            var passwordBytes = SecureMemory.CharArrayToBytes(GetSecureChars(NewPasswordBox));
            await _vault.CreateVaultAsync(passwordBytes);

            SetupComplete = true;
            ShowBack      = false;      // the vault exists, so Back must not lead to creating it again
            CurrentStep   = 4;          // advance to Step 4 — file round-trip test
            // Raised right after creation succeeds, before the optional step 4 file test.
            SetupCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // ErrorTranslator supplies the user-facing message for the "creating vault" context.
            SetError(ErrorTranslator.Translate(ex, "creating vault"));
        }
        finally
        {
            IsBusy        = false;
            StatusMessage = "";
        }
    }

    // ── Password strength calculator ─────────────────────────────────────────

    public void OnPasswordChanged(string pw)
    {
        // An empty input resets the score to 0 with the prompt label.
        if (string.IsNullOrEmpty(pw)) { PasswordStrength = 0; PasswordStrengthLabel = "Enter a password"; return; }

        // Each length threshold and character class adds points once. Example: "Abcdefgh1234"
        // scores 20+15+15+10+15 = 75, which is "Strong".
        int score = 0;
        if (pw.Length >= 8)                                  score += 20;
        if (pw.Length >= 12)                                 score += 15;
        if (pw.Length >= 16)                                 score += 10;
        if (System.Text.RegularExpressions.Regex.IsMatch(pw, "[A-Z]"))    score += 15;
        if (System.Text.RegularExpressions.Regex.IsMatch(pw, "[a-z]"))    score += 10;
        if (System.Text.RegularExpressions.Regex.IsMatch(pw, @"\d"))      score += 15;
        if (System.Text.RegularExpressions.Regex.IsMatch(pw, @"[^A-Za-z0-9]")) score += 15;

        // Every criterion together sums to exactly 100, so Min only caps the value.
        PasswordStrength = Math.Min(100, score);
        // Bands: 0–29 Weak, 30–59 Moderate, 60–79 Strong, 80–100 Very Strong.
        PasswordStrengthLabel = PasswordStrength switch
        {
            < 30 => "Weak",
            < 60 => "Moderate",
            < 80 => "Strong",
            _    => "Very Strong",
        };
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private NasConnectionConfig BuildConfig()
    {
        var rawPwd = GetNasPassword();
        // DPAPI with CurrentUser scope, so only the same Windows user account can decrypt the
        // stored password; an empty password is stored as an empty array.
        var encrypted = rawPwd.Length > 0
            ? ProtectedData.Protect(Encoding.UTF8.GetBytes(rawPwd), null, DataProtectionScope.CurrentUser)
            : [];

        // Blank domain and vault folder fall back to the same defaults the fields start with; host
        // and share are trimmed for both the config and DisplayName.
        return new NasConnectionConfig
        {
            Host            = NasHost.Trim(),
            ShareName       = NasShare.Trim(),
            Username        = NasUsername.Trim(),
            Domain          = string.IsNullOrWhiteSpace(NasDomain) ? "WORKGROUP" : NasDomain.Trim(),
            VaultRoot       = string.IsNullOrWhiteSpace(NasVaultRoot) ? "evlavio" : NasVaultRoot.Trim(),
            Port            = NasPort,
            EncryptedPassword = encrypted,
            DisplayName     = $"{NasHost.Trim()}\\{NasShare.Trim()}",
        };
    }

    private string GetNasPassword()
    {
        // Returns "" without touching unmanaged memory when there is no box or it is empty.
        if (NasPasswordBox is null || NasPasswordBox.SecurePassword.Length == 0) return "";
        var ptr = Marshal.SecureStringToGlobalAllocUnicode(NasPasswordBox.SecurePassword);
        // The unmanaged Unicode copy is zeroed and freed in finally, even if building the string
        // throws.
        try   { return Marshal.PtrToStringUni(ptr) ?? ""; }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
    }

    private static char[] GetSecureChars(RevealPasswordBox pb)
    {
        // Length chars are copied out of the BSTR, which is zeroed and freed straight after the
        // copy.
        var chars = new char[pb.SecurePassword.Length];
        var ptr   = Marshal.SecureStringToBSTR(pb.SecurePassword);
        Marshal.Copy(ptr, chars, 0, chars.Length);
        Marshal.ZeroFreeBSTR(ptr);
        return chars;
    }

    private static bool SecurePasswordsMatch(RevealPasswordBox a, RevealPasswordBox b)
    {
        // Lengths are compared first, so a mismatch is found without copying either password out
        // of its SecureString.
        if (a.SecurePassword.Length != b.SecurePassword.Length) return false;
        var ca = GetSecureChars(a);
        var cb = GetSecureChars(b);
        var result = ca.AsSpan().SequenceEqual(cb.AsSpan());
        // Both plaintext arrays are cleared before returning; only the bool outlives the call.
        Array.Clear(ca); Array.Clear(cb);
        return result;
    }

}
