/*
 * View model for the login screen that unlocks the vault in three ways: the typed master password,
 * a key returned by Windows Hello, or a password handed in by the recovery flow. Each path marks
 * the model busy, clears old errors, and reconnects through TryReconnectAsync if the vault service
 * is not connected. It then calls the vault's UnlockWithPasswordAsync and sets UnlockSucceeded on
 * success. The view must set PasswordBoxRef before the password command runs, because the password
 * is read from that control.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvlaVio.Core.Auth;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.IO;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;

namespace EvlaVio.UI.ViewModels;

public sealed partial class LoginViewModel : BaseViewModel
{
    private readonly VaultService _vault;

    /// <summary>
    /// The toolkit generates the public bindable properties from these fields, such as VaultName
    /// and ShowForgotHint.
    /// </summary>
    [ObservableProperty] private string _vaultName = "My Vault";
    /// <summary>
    /// Set after a rejected password and never cleared in this class, so once shown the hint stays
    /// visible.
    /// </summary>
    [ObservableProperty] private bool _showForgotHint;
    [ObservableProperty] private string _lockoutMessage = "";
    [ObservableProperty] private bool _unlockSucceeded;
    [ObservableProperty] private bool _isWindowsHelloAvailable;

    /// <summary>
    /// Assigned by the view; a null reference is treated the same as an empty password.
    /// </summary>
    public Controls.RevealPasswordBox? PasswordBoxRef { get; set; }

    public LoginViewModel(VaultService vault) => _vault = vault;

    /// <summary>Called on page load to check if Windows Hello is available.</summary>
    public async Task CheckWindowsHelloAsync()
    {
        // A new provider is created on each check, and its answer only drives the bindable
        // availability flag.
        var provider = new WindowsHelloAuthProvider();
        IsWindowsHelloAvailable = await provider.IsAvailableAsync();
    }

    /// <summary>
    /// Reads the PasswordBox SecureString into a UTF8 byte[] on the UI thread.
    /// </summary>
    private byte[]? ReadPasswordBytesOnUIThread()
    {
        if (PasswordBoxRef == null || PasswordBoxRef.SecurePassword.Length == 0)
            return null;

        // Starting from zero lets the finally block tell whether the unmanaged copy was ever
        // allocated.
        IntPtr ptr = IntPtr.Zero;
        try
        {
            ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(PasswordBoxRef.SecurePassword);
            // A BSTR stores its byte length, without the terminator, in the four bytes before the
            // pointer, so dividing by the char size gives the character count; for example "abc"
            // has a prefix of 6, giving len 3.
            int len = System.Runtime.InteropServices.Marshal.ReadInt32(ptr, -4) / sizeof(char);
            var chars = new char[len];
            for (int i = 0; i < len; i++)
                chars[i] = (char)System.Runtime.InteropServices.Marshal.ReadInt16(ptr, i * sizeof(char));
            return SecureMemory.CharArrayToBytes(chars);
        }
        finally
        {
            // ZeroFreeBSTR overwrites the unmanaged plaintext before freeing it, and running it in
            // finally covers exceptions thrown during the copy.
            if (ptr != IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
        }
    }

    [RelayCommand]
    private async Task UnlockWithPasswordAsync()
    {
        if (PasswordBoxRef == null || PasswordBoxRef.SecurePassword.Length == 0)
        {
            ErrorMessage = "Please enter your master password.";
            HasError = true;
            return;
        }

        // The lockout is checked before any password bytes are built, so a locked-out attempt
        // never reads the box.
        if (_vault.IsUnlockLockedOut)
        {
            LockoutMessage = $"Too many failed attempts. Wait {_vault.LockoutRemaining.TotalSeconds:F0}s.";
            ErrorMessage = LockoutMessage;
            HasError = true;
            return;
        }

        // Extract password bytes on UI thread BEFORE any await
        // (SecureString must not cross thread boundaries)
        byte[]? passwordBytes = ReadPasswordBytesOnUIThread();
        // This repeats the empty check because the helper returns null in the same cases, and it
        // also catches a conversion that yields no bytes.
        if (passwordBytes == null || passwordBytes.Length == 0)
        {
            ErrorMessage = "Please enter your master password.";
            HasError = true;
            return;
        }

        // All earlier messages and the success flag are reset, so only the outcome of this attempt
        // is shown.
        IsBusy = true;
        ErrorMessage = "";
        HasError = false;
        LockoutMessage = "";
        StatusMessage = "";
        UnlockSucceeded = false;

        try
        {
            // Reconnect if needed
            if (!_vault.IsConnected && !await TryReconnectAsync())
                return;

            StatusMessage = "Verifying…";
            bool success = await _vault.UnlockWithPasswordAsync(passwordBytes);
            StatusMessage = "";

            if (success)
            {
                UnlockSucceeded = true;
            }
            else
            {
                // Clearing the box forces a fresh entry instead of resubmitting the rejected
                // password; it comes first, as its PasswordChanged wipes the error shown below.
                PasswordBoxRef?.Clear();
                ShowForgotHint = true;
                // The failure just recorded may itself have started the lockout, so the lockout
                // message is refreshed here.
                if (_vault.IsUnlockLockedOut)
                    LockoutMessage = $"Too many failures. Wait {_vault.LockoutRemaining.TotalSeconds:F0}s before retrying.";
                ErrorMessage = "Incorrect password.";
                HasError = true;
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Too many"))
        {
            LockoutMessage = ex.Message;
            ErrorMessage = ex.Message;
            HasError = true;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("license") || ex.Message.Contains("License"))
        {
            ErrorMessage = ex.Message;
            HasError = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorTranslator.Translate(ex, "unlocking vault");
            HasError = true;
        }
        finally
        {
            StatusMessage = "";
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UnlockWithWindowsHelloAsync()
    {
        IsBusy = true;
        ErrorMessage = "";
        HasError = false;
        StatusMessage = "Authenticating with Windows Hello...";

        try
        {
            var provider = new WindowsHelloAuthProvider();
            var result = await provider.AuthenticateAsync();

            if (!result.IsSuccess)
            {
                // A user cancel ends quietly without an error, while any other failed status shows
                // the provider's message.
                if (result.Status != AuthResultStatus.Cancelled)
                {
                    ErrorMessage = result.Message;
                    HasError = true;
                }
                return;
            }

            if (!_vault.IsConnected && !await TryReconnectAsync())
                return;

            StatusMessage = "Verifying...";
            // The key bytes from Windows Hello are passed in as the password; the null-forgiving
            // operator assumes a successful result always carries them.
            bool success = await _vault.UnlockWithPasswordAsync(result.KeyBytes!);
            if (success)
            {
                UnlockSucceeded = true;
            }
            else
            {
                ErrorMessage = "Windows Hello succeeded, but the stored password was invalid. Please log in with your text password to re-enable.";
                HasError = true;
                // The stored credential no longer unlocks the vault, so Windows Hello is disabled
                // and its option is hidden until set up again.
                WindowsHelloSetupService.Disable();
                IsWindowsHelloAvailable = false;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorTranslator.Translate(ex, "Windows Hello");
            HasError = true;
        }
        finally
        {
            StatusMessage = "";
            IsBusy = false;
        }
    }

    /// <summary>Attempts to reconnect to the saved NAS connection. Shows error on failure.</summary>
    private async Task<bool> TryReconnectAsync()
    {
        var connections = _vault.Settings.Connections;
        // A null or empty connection list cannot be retried; only the first saved connection is
        // ever used.
        if (connections == null || connections.Count == 0)
        {
            ErrorMessage = "No NAS connection configured. Open Settings to add one.";
            HasError = true;
            StatusMessage = "";
            return false;
        }

        StatusMessage = "Reconnecting to NAS…";
        try
        {
            await _vault.ConnectAsync(connections[0]);
            StatusMessage = "";
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = "";
            ErrorMessage = ErrorTranslator.Translate(ex, "connecting to NAS");
            HasError = true;
            return false;
        }
    }

    /// <summary>Called from the recovery flow with a recovered password.</summary>
    public async Task<bool> UnlockWithRecoveredPasswordAsync(byte[] passwordBytes)
    {
        // This path has no lockout pre-check, and a rejected password sets no error text; it only
        // returns false, so the caller must handle that outcome.
        IsBusy = true;
        ErrorMessage = "";
        HasError = false;
        StatusMessage = "Verifying recovery key…";
        try
        {
            if (!_vault.IsConnected && !await TryReconnectAsync())
                return false;

            bool success = await _vault.UnlockWithPasswordAsync(passwordBytes);
            StatusMessage = "";
            if (success) UnlockSucceeded = true;
            return success;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErrorTranslator.Translate(ex, "recovery unlock");
            HasError = true;
            return false;
        }
        finally
        {
            StatusMessage = "";
            IsBusy = false;
        }
    }
}
