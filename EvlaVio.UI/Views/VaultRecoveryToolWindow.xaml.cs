/*
 * Restores the old master password from a recovery file and code, then changes it to a newly typed
 * one. After checking that the two new password boxes match, it connects to the first saved NAS
 * connection if needed and calls ChangeMasterPasswordAsync with the recovered and new password
 * bytes. Recovery errors show their own message, others go through ErrorTranslator, and both byte
 * arrays are zeroed whatever the outcome.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Services;

namespace EvlaVio.UI.Views;

/// <summary>
/// The restore flow of VaultPasswordRecovery: the recovery file and code give the old master
/// password back, which VaultService then changes to the new one typed here.
/// </summary>
public partial class VaultRecoveryToolWindow : Window
{
    public VaultRecoveryToolWindow() => InitializeComponent();

    private void Browse_Click(object sender, RoutedEventArgs e) =>
        RecoveryLoginDialog.BrowseRecoveryFile(FilePathBox);

    /// <summary>
    /// An async void click handler; the two catch blocks together take every exception thrown in
    /// the try.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        StatusText.Text = "";
        var newPassword = NewPasswordBox.Password;
        if (newPassword.Length == 0) { RecoveryLoginDialog.ShowError(ErrorText, "Enter a new master password."); return; }
        if (newPassword != ConfirmPasswordBox.Password) { RecoveryLoginDialog.ShowError(ErrorText, "The new passwords do not match."); return; }

        byte[]? recovered = null;
        byte[]? newBytes = null;
        // The button stays disabled until the finally block, so a second click cannot start
        // another restore while this one awaits.
        RestoreButton.IsEnabled = false;
        try
        {
            // Recovery runs first, so a wrong code or unreadable file fails before any connection
            // is tried.
            recovered = VaultPasswordRecovery.RestorePassword(File.ReadAllBytes(FilePathBox.Text.Trim()), CodeBox.Text);
            newBytes = Encoding.UTF8.GetBytes(newPassword);

            var vault = App.GetService<VaultService>();
            if (!vault.IsConnected)
            {
                if (vault.Settings.Connections.Count == 0)
                    throw new InvalidOperationException("No NAS connection configured. Open Settings to add one.");
                StatusText.Text = "Connecting to NAS…";
                // Only the first saved connection is used.
                await vault.ConnectAsync(vault.Settings.Connections[0]);
            }
            StatusText.Text = "Changing the master password…";
            await vault.ChangeMasterPasswordAsync(recovered, newBytes);
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
            StatusText.Text = "The master password has been changed. Unlock the vault with the new password.";
        }
        catch (Exception ex) when (RecoveryLoginDialog.IsRecoveryError(ex))
        {
            StatusText.Text = "";
            RecoveryLoginDialog.ShowError(ErrorText, ex.Message);
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            RecoveryLoginDialog.ShowError(ErrorText, ErrorTranslator.Translate(ex, "recovery"));
        }
        finally
        {
            if (recovered is not null) CryptographicOperations.ZeroMemory(recovered);
            if (newBytes is not null) CryptographicOperations.ZeroMemory(newBytes);
            RestoreButton.IsEnabled = true;
        }
    }
}
