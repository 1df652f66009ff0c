/*
 * Puts the app in the notification area and keeps that icon in step with the vault's locked state.
 * The constructor loads both icon images, creates the taskbar icon showing the locked state,
 * builds the right-click menu and subscribes to the vault's lock and unlock events. Each menu
 * action and each event handler goes through the application dispatcher, so window and icon
 * changes run on the UI thread whichever thread triggers them. The menu opens the main window, the
 * login dialog or the settings dialog, locks the vault, or shuts the application down. Dispose
 * removes the icon and ignores repeated calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvlaVio.Core.Services;
using EvlaVio.UI.ViewModels;
using EvlaVio.UI.Views;
using MenuItem = System.Windows.Controls.MenuItem;
using Application = System.Windows.Application;
using Hardcodet.Wpf.TaskbarNotification;

namespace EvlaVio.UI
{
    public sealed class TrayIcon : IDisposable
    {
        /// <summary>
        /// Third-party notification-area icon; it is created once in the constructor and disposed
        /// in Dispose.
        /// </summary>
        private readonly TaskbarIcon _icon;
        private readonly VaultService _vault;
        private readonly MainWindow _mainWindow;
        private bool _disposed;
        /// <summary>
        /// Either image is null when its resource fails to load; ApplyIcon then leaves the current
        /// icon in place.
        /// </summary>
        private readonly BitmapImage? _iconLocked;
        private readonly BitmapImage? _iconUnlocked;

        public TrayIcon(VaultService vault, MainWindow mainWindow)
        {
            _vault = vault;
            _mainWindow = mainWindow;

            _iconLocked = TryLoadBitmap("pack://application:,,,/Resources/locked.ico");
            _iconUnlocked = TryLoadBitmap("pack://application:,,,/Resources/unlocked.ico");

            _icon = new TaskbarIcon
            {
                ToolTipText = "QuaroLia — Locked",
                IconSource = _iconLocked!,
                Visibility = Visibility.Visible
            };

            // Also copies the locked image to the main window's icon, which the initializer above
            // does not do.
            ApplyIcon(_iconLocked!, "QuaroLia — Locked");
            // The menu and events are wired after _icon exists, because both methods write to it.
            BuildContextMenu();
            AttachEvents();
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so this returns only after the balloon has been
        /// requested on the UI thread.
        /// </summary>
        public void ShowBalloon(string title, string message, BalloonIcon icon = BalloonIcon.Info)
        {
            Application.Current.Dispatcher.Invoke(() =>
                _icon.ShowBalloonTip(title, message, icon));
        }

        /// <summary>
        /// Any failure, such as a missing resource or an undecodable image, yields null rather than
        /// an exception.
        /// </summary>
        private static BitmapImage? TryLoadBitmap(string packUri)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(packUri, UriKind.Absolute);
                // OnLoad decodes the whole image during EndInit, so the image does not depend on
                // the source after this method returns.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // The image is decoded at 256 pixels wide, with the height scaled to keep the
                // aspect ratio.
                bmp.DecodePixelWidth = 256;
                bmp.EndInit();
                // Freezing makes the bitmap read-only, so it can be reused from any thread and
                // shared between the tray icon and the window.
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The bitmap is applied to both the tray icon and the main window's title-bar icon, so the
        /// two always show the same state.
        /// </summary>
        private void ApplyIcon(BitmapImage bitmap, string tooltip)
        {
            if (bitmap != null)
            {
                _icon.IconSource = bitmap;
                // Update window icon to match
                _mainWindow.Icon = bitmap;
            }
            // The tooltip is updated even when the bitmap is null, so the text still reflects the
            // current state.
            _icon.ToolTipText = tooltip;
        }

        private void BuildContextMenu()
        {
            // FindResource throws if a brush key is missing from the application resources, so
            // these keys must exist before the tray is built.
            var menu = new System.Windows.Controls.ContextMenu
            {
                Background  = (System.Windows.Media.Brush)Application.Current.FindResource("SurfaceBrush"),
                Foreground  = (System.Windows.Media.Brush)Application.Current.FindResource("TextPrimaryBrush"),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("SubtleBorderBrush"),
                BorderThickness = new Thickness(1),
            };

            // Header label
            AddMenuItem(menu, "QuaroLia", null, isHeader: true);
            var sep = new System.Windows.Controls.Separator
            {
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("SubtleBorderBrush"),
                Margin = new Thickness(0, 2, 0, 2)
            };
            menu.Items.Add(sep);

            AddMenuItem(menu, "Open Vault Browser",  () => ShowMainWindow());
            AddMenuItem(menu, "🔓  Unlock Vault",    () => ShowLoginDialog());
            AddMenuItem(menu, "🔒  Lock Vault",      () => _vault.LockVault());

            var sep2 = new System.Windows.Controls.Separator
            {
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("SubtleBorderBrush"),
                Margin = new Thickness(0, 2, 0, 2)
            };
            menu.Items.Add(sep2);

            AddMenuItem(menu, "⚙  Settings",          () => OpenSettings());

            var sep3 = new System.Windows.Controls.Separator
            {
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("SubtleBorderBrush"),
                Margin = new Thickness(0, 2, 0, 2)
            };
            menu.Items.Add(sep3);

            AddMenuItem(menu, "Exit",                 ExitApplication);

            _icon.ContextMenu = menu;

            // A left click opens the main window directly, without going through the menu.
            _icon.TrayLeftMouseDown += (_, _) => ShowMainWindow();
        }

        private static void AddMenuItem(System.Windows.Controls.ContextMenu menu,
                                         string header, Action? action,
                                         bool isHeader = false)
        {
            // Headers use the accent brush and other items use the primary text brush.
            var item = new System.Windows.Controls.MenuItem
            {
                Header = header,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(
                    isHeader ? "AccentBlueBrush" : "TextPrimaryBrush"),
            };
            if (isHeader)
            {
                // Disabled, so the header cannot be clicked and acts only as a title.
                item.IsEnabled = false;
                item.FontWeight = FontWeights.Bold;
            }
            // A null action adds no click handler, which is how the header item is built.
            if (action != null) item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        private void AttachEvents()
        {
            // These subscriptions are not removed in Dispose, so they last as long as the vault
            // service does.
            _vault.VaultLocked += (_, _) =>
                Application.Current.Dispatcher.Invoke(() =>
                    ApplyIcon(_iconLocked!, "QuaroLia — Locked"));

            _vault.VaultUnlocked += (_, _) =>
                Application.Current.Dispatcher.Invoke(() =>
                    ApplyIcon(_iconUnlocked!, "QuaroLia — Unlocked"));
        }

        /// <summary>
        /// Show reveals a hidden window, setting Normal restores a minimized one, and Activate
        /// brings it to the front, in that order.
        /// </summary>
        private void ShowMainWindow()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _mainWindow.Show();
                _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Activate();
            });
        }

        private void ShowLoginDialog()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A new login window is created on every call, with its view model taken from the
                // application's service container.
                var login = new Views.LoginWindow(App.GetService<LoginViewModel>())
                {
                    Owner = _mainWindow
                };
                // ShowDialog is modal, so the dispatcher call, and therefore the menu click
                // handler, does not return until the dialog ends.
                login.ShowDialog();
            });
        }

        private void OpenSettings()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var settings = new Views.SettingsWindow(App.GetService<SettingsViewModel>())
                {
                    Owner = _mainWindow
                };
                settings.ShowDialog();
            });
        }

        private static void ExitApplication()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Shutdown ends the application, so the menu click handler runs no further code
                // after it.
                Application.Current.Shutdown();
            });
        }

        public void Dispose()
        {
            // The flag makes Dispose safe to call more than once, because the icon is disposed
            // only the first time.
            if (_disposed) return;
            _disposed = true;
            _icon.Dispose();
        }
    }
}
