/*
 * Starts and stops the desktop application. On startup it installs global exception handlers,
 * allows only one running instance through a named mutex, builds the dependency container, checks
 * integrity, loads vault settings and the licence, and reports splash progress between these steps
 * in that order. It then shows the setup wizard, a licence prompt, a tray balloon or the main
 * window, in which case it also tries to connect. Static fields hold the service provider and
 * logger so other code can reach them through GetService and Logger. While the app runs, power and
 * session events lock the vault or start a retried reconnect, and OnExit detaches them and
 * disposes resources.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.UI.ViewModels;
using EvlaVio.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Win32;

namespace EvlaVio.UI;

public partial class App : Application
{
    /// <summary>
    /// Kept for the process lifetime; _ownsMutex records whether this instance created the mutex,
    /// because only the owning thread may release it in OnExit.
    /// </summary>
    private static Mutex? _instanceMutex;
    private static bool _ownsMutex;
    private const  string LicenseServerUrl = "https://licensing.example";
    private const  string MutexName        = "VaultNX_SingleInstance_E7F9A2B1";

    /// <summary>
    /// Set once in OnStartup, so GetService fails if it is called before BuildServices has run.
    /// </summary>
    private static IServiceProvider? _services;
    public static T GetService<T>()  => _services!.GetRequiredService<T>();

    private static readonly DiagnosticLogger _diagnosticLogger = new();
    public static DiagnosticLogger Logger => _diagnosticLogger;

    /// <summary>
    /// Walks the exception and then each InnerException in turn, writing the type name, message and
    /// stack trace of each, with a separator line between levels. An outer exception wrapping one
    /// inner exception gives two blocks and one separator, and a null argument gives an empty
    /// string.
    /// </summary>
    internal static string FormatExceptionChain(Exception? e)
    {
        var sb = new System.Text.StringBuilder();

        while (e != null)
        {
            sb.AppendLine($"[{e.GetType().Name}] {e.Message}");
            if (e.StackTrace != null) sb.AppendLine(e.StackTrace);

            e = e.InnerException!;
            if (e != null) sb.AppendLine("--- Inner Exception ---");
        }
        return sb.ToString();
    }

    private TrayIcon?               _trayIcon;
    private VaultService?           _vault;
    private LicenseService?         _license;
    private MainWindow?             _mainWin;
    private SplashWindow?           _splash;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Registered before any other startup step so later failures are logged and shown; marking
        // the exception handled keeps the dispatcher, and with it the app, running.
        DispatcherUnhandledException += (_, ex) =>
        {
            _diagnosticLogger?.WriteEmergencySync("DISPATCHER", ex.Exception);
            MessageBox.Show("Unexpected error:\n\n" + FormatExceptionChain(ex.Exception),
                "VaultNX", MessageBoxButton.OK, MessageBoxImage.Error);
            ex.Handled = true;
        };

        // This handler only logs. A thrown object that is not an Exception is logged by its string
        // form with a null exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                _diagnosticLogger?.WriteEmergencySync("FATAL", ex);
            else
                _diagnosticLogger?.WriteEmergencySync(
                    "FATAL: " + args.ExceptionObject?.ToString(), null);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _diagnosticLogger?.WriteEmergencySync("UNOBSERVED TASK", args.Exception);
        };

        // A second launch finds the named mutex already present, gets isNew false, tells the user
        // and shuts down before any service is built.
        _instanceMutex = new Mutex(true, MutexName, out bool isNew);
        _ownsMutex = isNew;
        if (!isNew)
        {
            MessageBox.Show("VaultNX is already running. Check the system tray.",
                "VaultNX", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        _splash = new SplashWindow();
        _splash.Show();
        _splash.UpdateProgress(5, "Initialising…");

        SecureMemory.RegisterClipboardClear(() =>
        {
            // Clipboard.Clear can throw when another process holds the clipboard open, so failures
            // are swallowed.
            try { System.Windows.Clipboard.Clear(); } catch { }
        });

        _splash.UpdateProgress(15, "Building services…");
        _services = BuildServices();
        _vault    = GetService<VaultService>();
        _license  = GetService<LicenseService>();

        _splash.UpdateProgress(25, "Verifying integrity…");
        // The checker reports its events into the vault's audit log. A detected corruption only
        // raises a warning here, and startup carries on.
        var integrityChecker = new AppIntegrityChecker((ev, detail) => _vault.AuditLog(ev, detail));
        await integrityChecker.VerifyAsync();

        if (AppIntegrityChecker.IsCorrupted)
        {
            MessageBox.Show(
                "Application integrity compromised. Encryption and decryption are disabled.\n\n" +
                "Please check the logs and reinstall the software.", 
                "VaultNX — Critical Warning", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);
        }

        _splash.UpdateProgress(30, "Loading settings…");
        // Settings must be loaded here, before the first-run and start-minimised checks below read
        // them.
        await _vault!.InitializeAsync();

        _splash.UpdateProgress(55, "Checking licence…");
        await _license!.LoadAsync();
        // The licence is handed to the vault only after LoadAsync has finished, so the vault
        // receives it already loaded.
        _vault.LicenseService = _license;

        _splash.UpdateProgress(72, "Preparing workspace…");
        var vm = GetService<VaultBrowserViewModel>();
        _mainWin = new MainWindow(vm, _vault);
        _trayIcon = new TrayIcon(_vault, _mainWin);
        HookSystemEvents();

        _splash.UpdateProgress(88, "Almost ready…");

        // A null or empty connection list counts as a first run.
        bool isFirstRun = _vault!.Settings.Connections == null
                       || _vault.Settings.Connections.Count == 0;

        // Either the setting or a --minimized argument starts the app hidden; the match ignores
        // case, so "--MINIMIZED" also counts.
        bool shouldMinimize = Array.Exists(e.Args,
            a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));
        bool startHidden = _vault.Settings.StartMinimized || shouldMinimize;

        await (_splash?.CompleteAndCloseAsync() ?? Task.CompletedTask);
        _splash = null;

        if (isFirstRun)
        {
            // ShowDialog blocks until the wizard closes. The check is repeated afterwards, so a
            // wizard closed without adding a connection still counts as a first run, and the
            // connect step below is then skipped.
            new VaultSetupWizard(GetService<VaultSetupViewModel>()).ShowDialog();
            isFirstRun = _vault!.Settings.Connections == null
                      || _vault.Settings.Connections.Count == 0;
        }
        else
        {
            var licStatus = _license!.CurrentStatus;
            // Only existing setups reach the licence check. For an expired or invalid licence, the
            // main window is shown so it can own the settings dialog, a message explains the
            // reason, the dialog opens modally, and the licence banner is refreshed once it
            // closes.
            if (licStatus is LicenseStatus.Expired or LicenseStatus.Invalid)
            {
                _mainWin!.Show();
                var licenseWindow = new SettingsWindow(GetService<SettingsViewModel>());
                licenseWindow.Owner = _mainWin;
                MessageBox.Show(licStatus == LicenseStatus.Expired
                    ? "Your VaultNX license has expired.\n\nPlease renew or re-activate your license to continue using the vault."
                    : "Your VaultNX license is invalid or has been tampered with.\n\nPlease re-activate your license to continue.",
                    "VaultNX — License Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                licenseWindow.ShowDialog();
                vm.RefreshLicenseBanner();
            }
        }

        // Starting hidden is ignored on a first run, so a user who left the wizard without a
        // connection still sees the main window.
        if (startHidden && !isFirstRun)
        {
            _trayIcon.ShowBalloon("VaultNX", "Running in background. Click the tray icon to open.",
                Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }
        else
        {
            _mainWin!.Show();

            // With no saved connection there is nothing to connect to, so startup ends here with
            // the window shown.
            if (isFirstRun)
                return;

            try
            {
                // Only the first saved connection is used. If connecting leaves the vault locked,
                // a non-modal login window opens and is hidden through the dispatcher once
                // VaultUnlocked fires.
                await _vault!.ConnectAsync(_vault!.Settings.Connections[0]);

                if (!_vault!.IsUnlocked)
                {
                    var loginVm = GetService<LoginViewModel>();
                    var login = new LoginWindow(loginVm) { Owner = _mainWin };
                    _vault!.VaultUnlocked += (_, _) => Dispatcher.Invoke(login.Hide);
                    login.Show();
                }
            }
            catch (Exception ex)
            {
                // Connection failures are reported but not rethrown, so the app keeps running with
                // its window open.
                MessageBox.Show($"Could not connect to NAS:\n{ex.Message}",
                    "Connection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Waits for the vault's disposal, so the tray, the mutex release and base.OnExit run after it
    /// on this thread before the process ends.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        UnhookSystemEvents();
        // The disposal's continuations run on the thread pool, since the dispatcher cannot serve
        // them while this thread waits.
        SynchronizationContext.SetSynchronizationContext(null);
        if (_vault is not null)
            _vault.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _trayIcon?.Dispose();
        // ReleaseMutex must run on the thread that acquired the mutex, which this one is.
        if (_ownsMutex)
            _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Hooked only after the main window and tray exist, because the handlers use them.
    /// SystemEvents are static, so UnhookSystemEvents must detach the same handlers in OnExit.
    /// </summary>
    private void HookSystemEvents()
    {
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch    += OnSessionSwitch;
        SystemEvents.SessionEnding    += OnSessionEnding;
    }

    private void UnhookSystemEvents()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch    -= OnSessionSwitch;
        SystemEvents.SessionEnding    -= OnSessionEnding;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (_vault is null) return;

        // Suspend locks the vault at once and notifies through the tray. Resume starts a reconnect
        // without awaiting it, so the handler returns immediately.
        switch (e.Mode)
        {
            case PowerModes.Suspend:
                _vault.LockVault();
                _trayIcon?.ShowBalloon("VaultNX",
                    "Vault locked -- machine going to sleep.",
                    Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                break;

            case PowerModes.Resume:
                _ = ReconnectAfterResumeAsync();
                break;
        }
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (_vault is null) return;

        // Every way of leaving the session listed here locks the vault, and every way of returning
        // starts the same retried reconnect as a resume; other reasons are ignored.
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
            case SessionSwitchReason.SessionLogoff:
            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.RemoteDisconnect:
                _vault.LockVault();
                break;

            case SessionSwitchReason.SessionUnlock:
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.RemoteConnect:
                _ = ReconnectAfterResumeAsync();
                break;
        }
    }

    private void OnSessionEnding(object sender, SessionEndingEventArgs e)
    {
        // Locks the vault before logoff or shutdown, and leaves Cancel false so the session end is
        // not blocked.
        _vault?.LockVault();
        e.Cancel = false; 
    }

    /// <summary>
    /// Tries the first saved connection up to five times, waiting 3, 6, 12, 24 and 48 seconds
    /// before each attempt, so the last attempt starts about 93 seconds after the first wait began.
    /// The first success shows a balloon and returns; a failure is swallowed and the next wait
    /// follows. Balloons go through Dispatcher.Invoke so they run on the UI thread.
    /// </summary>
    private async Task ReconnectAfterResumeAsync()
    {
        if (_vault is null) return;
        var connections = _vault.Settings.Connections;
        if (connections == null || connections.Count == 0) return;

        int[] delaysSeconds = [3, 6, 12, 24, 48];

        foreach (int delay in delaysSeconds)
        {
            await Task.Delay(TimeSpan.FromSeconds(delay));
            try
            {
                await _vault.ConnectAsync(connections[0]);
                Dispatcher.Invoke(() =>
                    _trayIcon?.ShowBalloon("VaultNX",
                        "NAS reconnected. Click the tray icon to unlock.",
                        Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info));
                return;
            }
            catch (Exception)
            {
            }
        }

        // Reached only after all five attempts have thrown.
        Dispatcher.Invoke(() =>
            _trayIcon?.ShowBalloon("VaultNX",
                "Could not reconnect to NAS after several attempts. " +
                "Open VaultNX and use Settings to reconnect manually.",
                Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning));
    }

    private static IServiceProvider BuildServices()
    {
        var col = new ServiceCollection();

        // Registers the same static logger that the crash handlers use, so resolved services write
        // to that one instance.
        col.AddSingleton<DiagnosticLogger>(_diagnosticLogger);

        col.AddSingleton<VaultService>();
        // Factory because LicenseService needs a file path, server URL and audit callback that the
        // container cannot supply.
        col.AddSingleton<LicenseService>(sp =>
        {
            // Points into the current user's roaming application-data folder.
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "VaultNX", "settings.json");
            // Resolving VaultService inside the factory ties the licence service to the same
            // singleton vault, whose AuditLog receives licence events.
            var vault = sp.GetRequiredService<VaultService>();
            return new LicenseService(settingsPath, LicenseServerUrl,
                auditLog: (ev, detail) => vault.AuditLog(ev, detail));
        });

        // The browser view model is a singleton, so the instance given to MainWindow is the one
        // refreshed after the licence dialog. The login, settings and setup view models are
        // transient, giving each window a new instance.
        col.AddSingleton<VaultBrowserViewModel>();
        col.AddTransient<LoginViewModel>();
        col.AddTransient<SettingsViewModel>();
        col.AddTransient<VaultSetupViewModel>();

        return col.BuildServiceProvider();
    }
}
