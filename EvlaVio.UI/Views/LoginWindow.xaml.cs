/*
 * Code-behind for the vault unlock window. The view model receives a reference to the password
 * box, so it can read the password itself. When the view model reports a successful unlock, a
 * one-shot timer waits 900 ms and then hides the window. Closing the window, or pressing Escape,
 * only hides it, so the same instance can be shown again. Windows Hello is checked each time the
 * window is loaded. Recovery with a key file unlocks with password bytes returned by a dialog and
 * wipes them afterwards.
 */
using System;
using System.Windows;
using System.Windows.Input;
using EvlaVio.UI.Controls;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _vm;

        public LoginWindow(LoginViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;

            // Handing the control over lets the view model read the password directly, because a
            // PasswordBox's password cannot be data-bound.
            _vm.PasswordBoxRef = PasswordBox;

            _vm.PropertyChanged += (_, e) =>
            {
                // Only a change to true triggers the close; resetting the property to false does
                // nothing.
                if (e.PropertyName == nameof(LoginViewModel.UnlockSucceeded) && _vm.UnlockSucceeded)
                {
                    // Give the tick animation a bit more time before closing
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(900)
                    };
                    timer.Tick += (_, _) =>
                    {
                        // Stopping the timer inside its own tick makes it fire exactly once.
                        timer.Stop();
                        Hide();
                    };
                    timer.Start();
                }
            };

            // The check runs on every Loaded event, which follows the window's layout and
            // rendering, not at construction time.
            Loaded += async (_, _) => await _vm.CheckWindowsHelloAsync();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e) => Hide();

        private void MinimizeButton_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                _vm.UnlockWithPasswordCommand.Execute(null);
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Any shown error is cleared as soon as the user edits the password.
            if (_vm.HasError) { _vm.HasError = false; _vm.ErrorMessage = ""; }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape hides the window but does not mark the key as handled, so base processing
            // still runs.
            if (e.Key == Key.Escape) Hide();
            base.OnKeyDown(e);
        }

        private async void RecoverWithKeyFile_Click(object? sender, RoutedEventArgs e)
        {
            var dlg = new Views.RecoveryLoginDialog { Owner = this };
            // Returns unless the dialog is confirmed and also provides password bytes.
            if (dlg.ShowDialog() != true || dlg.RecoveredPasswordBytes == null) return;

            var pw = dlg.RecoveredPasswordBytes;
            try
            {
                var success = await _vm.UnlockWithRecoveredPasswordAsync(pw);
                if (!success)
                    MessageBox.Show("The recovery file and code are valid, but the password they contain does not match this vault.\n\nMake sure you are using the recovery file generated for this specific vault.",
                                    "Recovery Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The finally block overwrites the recovered password bytes with zeros even when
                // the unlock fails or throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(pw);
            }
        }

        private void BareMetalRecovery_Click(object? sender, RoutedEventArgs e)
        {
            // Modal and owned by this window, so the login window stays blocked until the recovery
            // tool closes.
            var recoveryWindow = new VaultRecoveryToolWindow { Owner = this };
            recoveryWindow.ShowDialog();
        }
    }
}
