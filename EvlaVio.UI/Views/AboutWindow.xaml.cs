/*
 * Code-behind for a borderless about window. Dragging the custom title bar moves the window, and
 * the close button closes it. The license button opens a LICENSE file from the application folder
 * with its default handler. If that file is missing or cannot be opened, it shows fixed license
 * text in a message box instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace EvlaVio.UI.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is held down, so the button state is checked
            // first.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

        private void LicenseButton_Click(object? sender, RoutedEventArgs e)
        {
            // Try to open the LICENSE file from the app directory
            var licensePath = System.IO.Path.Combine(AppContext.BaseDirectory, "LICENSE");
            // AppContext.BaseDirectory is the folder the application runs from, so the file must
            // ship next to the executable.
            if (File.Exists(licensePath))
            {
                try
                {
                    // UseShellExecute makes the shell open the file with whichever program is
                    // associated with it, instead of trying to run it.
                    Process.Start(new ProcessStartInfo(licensePath) { UseShellExecute = true });
                }
                catch
                {
                    // Fallback: show license text in a message box
                    ShowLicenseInDialog();
                }
            }
            else
            {
                // The file is missing, so the built-in license text is shown instead.
                ShowLicenseInDialog();
            }
        }

        /// <summary>
        /// The message box blocks until the user dismisses it.
        /// </summary>
        private static void ShowLicenseInDialog()
        {
            MessageBox.Show(
                "Commercial License\n\n" +
                "Copyright (c) 2026 QuaroLia. All rights reserved.\n\n" +
                "This software is proprietary and licensed, not sold. " +
                "Use of this software is governed by the Commercial License Agreement " +
                "provided at the time of purchase or activation.\n\n" +
                "Unauthorized copying, distribution, modification, reverse engineering, " +
                "or sublicensing of this software, in whole or in part, is strictly prohibited.\n\n" +
                "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND. " +
                "IN NO EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, " +
                "DAMAGES OR OTHER LIABILITY ARISING FROM THE USE OF THIS SOFTWARE.",
                "QuaroLia — Commercial License",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
