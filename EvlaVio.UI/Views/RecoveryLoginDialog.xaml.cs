using System.IO;
using System.Security.Cryptography;
using System.Windows;
using EvlaVio.Core.Crypto;

namespace EvlaVio.UI.Views;

/// <summary>
/// Gives the master password back from a recovery file and its code. On success the password is
/// in RecoveredPasswordBytes (the caller zeroes it) and the dialog closes with true.
/// </summary>
public partial class RecoveryLoginDialog : Window
{
    public byte[]? RecoveredPasswordBytes { get; private set; }

    public RecoveryLoginDialog() => InitializeComponent();

    private void Browse_Click(object sender, RoutedEventArgs e) => BrowseRecoveryFile(FilePathBox);

    private void Recover_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            RecoveredPasswordBytes = VaultPasswordRecovery.RestorePassword(
                File.ReadAllBytes(FilePathBox.Text.Trim()), CodeBox.Text);
            DialogResult = true;
        }
        catch (Exception ex) when (IsRecoveryError(ex))
        {
            ShowError(ErrorText, ex.Message);
        }
    }

    /// <summary>A malformed code, an unreadable or foreign file, or a wrong code.</summary>
    internal static bool IsRecoveryError(Exception ex) =>
        ex is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException
           or CryptographicException;

    internal static void BrowseRecoveryFile(System.Windows.Controls.TextBox target)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Choose the recovery file",
            Filter = "Recovery file (*.vaultrecovery)|*.vaultrecovery|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog() == true) target.Text = dlg.FileName;
    }

    internal static void ShowError(System.Windows.Controls.TextBlock target, string message)
    {
        target.Text = message;
        target.Visibility = Visibility.Visible;
    }
}
