/*
 * Shows one vault folder at a time and runs the file and folder commands against VaultService.
 * Every command that changes the vault goes through RunAsync, which sets the busy flag, translates
 * failures into an error and, on success, reloads the current folder through Load. Load lists the
 * folder and rebuilds the breadcrumbs from the path. Vault events drive the state: unlocking sets
 * IsUnlocked, refreshes the license banner and loads the root, and locking empties both lists and
 * resets the path to the root.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;

namespace EvlaVio.UI.ViewModels;

/// <summary>
/// The vault browser: the current folder's entries, breadcrumbs back up to the root, and the file
/// and folder commands, all through VaultService. Reloads when the vault unlocks, clears when it
/// locks.
/// </summary>
public sealed partial class VaultBrowserViewModel : BaseViewModel
{
    private readonly VaultService _vault;
    private readonly LicenseService _license;

    public ObservableCollection<VaultEntry> Entries { get; } = new();
    public ObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = new();

    [ObservableProperty] private string _currentPath = "/";
    [ObservableProperty] private VaultEntry? _selectedEntry;
    [ObservableProperty] private bool _isUnlocked;
    /// <summary>The name typed for a new folder or a rename.</summary>
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _licenseBanner = "";
    [ObservableProperty] private bool _showLicenseBanner;

    public VaultBrowserViewModel(VaultService vault, LicenseService license)
    {
        _vault = vault;
        _license = license;
        // Taken once here so a view model created after unlocking starts in the right state; later
        // changes arrive through the events below.
        IsUnlocked = vault.IsUnlocked;

        // StatusChanged and ErrorOccurred are raised on the caller's thread, so every handler goes
        // through OnUi.
        _vault.StatusChanged += (_, msg) => OnUi(() => StatusMessage = msg);
        // The service's error text is wrapped in a NasConnectionException so it passes through the
        // same translator as other failures.
        _vault.ErrorOccurred += (_, msg) => OnUi(() => SetError(ErrorTranslator.Translate(new NasConnectionException(msg))));
        _vault.VaultUnlocked += (_, _) => OnUi(() =>
        {
            IsUnlocked = true;
            RefreshLicenseBanner();
            // Each unlock starts at the root, whatever folder was shown before.
            Load("/");
        });
        _vault.IncompleteSessionDetected += (_, count) => OnUi(() =>
            StatusMessage = $"Removed {count} incomplete upload(s) left by an earlier session.");
        _vault.VaultLocked += (_, _) => OnUi(() =>
        {
            IsUnlocked = false;
            Entries.Clear();
            Breadcrumbs.Clear();
            CurrentPath = "/";
        });
        RefreshLicenseBanner();
    }

    /// <summary>Shows a banner when the licence needs the user's attention.</summary>
    public void RefreshLicenseBanner()
    {
        var info = _license.CurrentInfo;
        // Valid and any other unlisted status give an empty text, which hides the banner.
        LicenseBanner = _license.CurrentStatus switch
        {
            LicenseStatus.NotActivated => "No license is activated. Activate one in Settings → License.",
            LicenseStatus.ExpiringSoon => $"Your license expires in {info?.DaysUntilExpiry} days. Renew it in Settings → License.",
            LicenseStatus.InGrace      => "Your license has expired and is in its grace period. Renew it in Settings → License.",
            LicenseStatus.Expired      => "Your license has expired. Renew it in Settings → License to unlock the vault.",
            LicenseStatus.Invalid      => "License is invalid or has been tampered with. Re-activate in Settings → License.",
            _                          => "",
        };
        ShowLicenseBanner = LicenseBanner.Length > 0;
    }

    [RelayCommand]
    private void Refresh() => Load(CurrentPath);

    [RelayCommand]
    private void NavigateTo(BreadcrumbItem? crumb) => Load(crumb?.FolderPath ?? "/");

    /// <summary>Opens a folder; on a file, downloads it.</summary>
    [RelayCommand]
    private async Task OpenEntryAsync(VaultEntry? entry)
    {
        if (entry is null) return;
        // Files go to DownloadAsync, which reads SelectedEntry rather than this argument.
        if (!entry.IsFile) Load(entry.FullPath);
        else await DownloadAsync();
    }

    [RelayCommand]
    private async Task UploadAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Add files to the vault", Multiselect = true };
        if (dlg.ShowDialog() != true) return;
        await RunAsync("uploading", async () =>
        {
            // Files upload one after another into the current folder; a failure stops the loop, so
            // earlier files stay uploaded, later ones are skipped, and no reload happens.
            foreach (var file in dlg.FileNames)
                await _vault.UploadFileAsync(file, CurrentPath);
        });
    }

    [RelayCommand]
    private async Task DownloadAsync()
    {
        // Only a selected file can be downloaded; a folder or no selection returns without a
        // message.
        if (SelectedEntry is not { IsFile: true } entry) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Save decrypted copy", FileName = entry.Name };
        if (dlg.ShowDialog() != true) return;
        await RunAsync("downloading", () => _vault.DownloadFileAsync(entry.Id, dlg.FileName));
    }

    [RelayCommand]
    private async Task NewFolderAsync()
    {
        var name = NewName.Trim();
        if (name.Length == 0) { SetError("Type a name for the new folder."); return; }
        await RunAsync("creating the folder", async () =>
        {
            await _vault.CreateFolderAsync(name, CurrentPath);
            // The typed name is cleared only after the folder is created, so it stays for another
            // try if creation fails.
            NewName = "";
        });
    }

    [RelayCommand]
    private async Task RenameAsync()
    {
        var name = NewName.Trim();
        if (SelectedEntry is not { } entry) { SetError("Select a file or folder to rename."); return; }
        if (name.Length == 0) { SetError("Type the new name."); return; }
        await RunAsync("renaming", async () =>
        {
            await _vault.RenameEntryAsync(entry.Id, name);
            NewName = "";
        });
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedEntry is not { } entry) return;
        var what = entry.IsFile ? $"the file '{entry.Name}'" : $"the folder '{entry.Name}' and everything in it";
        if (MessageBox.Show($"Delete {what} from the vault?", "VaultNX", MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        await RunAsync("deleting", () => entry.IsFile
            ? _vault.DeleteFileAsync(entry.Id)
            : _vault.DeleteFolderAsync(entry.Id));
    }

    [RelayCommand]
    private void Lock() => _vault.LockVault();

    private void Load(string path)
    {
        ClearError();
        try
        {
            // The folder is listed before anything is cleared, so if listing throws, the old
            // entries, path and breadcrumbs stay as they were.
            var items = _vault.ListFolder(path);
            Entries.Clear();
            foreach (var item in items) Entries.Add(item);
            CurrentPath = path;

            Breadcrumbs.Clear();
            Breadcrumbs.Add(new BreadcrumbItem { Name = "Vault", FolderPath = "/" });
            // Builds one crumb per path segment after the root crumb; e.g. "/docs/tax" gives Vault
            // → "/", docs → "/docs", tax → "/docs/tax". Empty segments from doubled or trailing
            // slashes are dropped.
            var walked = "";
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                walked += "/" + part;
                Breadcrumbs.Add(new BreadcrumbItem { Name = part, FolderPath = walked });
            }
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, "listing the folder"));
        }
    }

    private async Task RunAsync(string context, Func<Task> action)
    {
        IsBusy = true;
        ClearError();
        try
        {
            await action();
            // Refreshes the listing after every successful change; a listing error is then shown
            // by Load itself.
            Load(CurrentPath);
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, context));
        }
        finally { IsBusy = false; }
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs at once when already on the UI thread or when there is no application dispatcher;
        // otherwise queues the action without waiting for it.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
