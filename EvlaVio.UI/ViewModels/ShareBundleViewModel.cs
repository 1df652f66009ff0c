/*
 * Exports the selected vault files through SecureExportService, either as an encrypted bundle that
 * yields a one-time key or as a password-protected ZIP. ExportAsync checks the selection, creates
 * a fresh cancellation source and then branches on ModeBundle. Each branch asks for a save
 * location and reports progress through bound properties. Each branch that starts an export clears
 * the busy state in a finally block. Cancel signals the token from the latest ExportAsync call,
 * and CopyKey puts the bundle key on the clipboard.
 */
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;

namespace EvlaVio.UI.ViewModels;

public sealed partial class ShareBundleViewModel : BaseViewModel
{
    private readonly SecureExportService _export;
    private readonly List<VaultEntry>     _entries;
    /// <summary>
    /// Replaced on every ExportAsync call and null until the first one, so Cancel before any export
    /// does nothing.
    /// </summary>
    private CancellationTokenSource?      _cts;

    /// <summary>
    /// Read by ExportAsync to choose the branch: true means bundle export, and false means the ZIP
    /// path.
    /// </summary>
    [ObservableProperty] private bool   _modeBundle = true;
    [ObservableProperty] private bool   _modeZip;
    [ObservableProperty] private string _oneTimeKey = "";
    [ObservableProperty] private bool   _keyReady;

    [ObservableProperty] private string _zipPassword  = "";
    [ObservableProperty] private string _zipPassword2 = "";
    [ObservableProperty] private bool   _isAes256Selected = true;
    [ObservableProperty] private bool   _isLegacyZipSelected;

    [ObservableProperty] private double _percent;
    [ObservableProperty] private bool   _isExporting;
    [ObservableProperty] private bool   _exportDone;
    [ObservableProperty] private string _currentFile = "";

    public IRelayCommand SetModeBundleCommand { get; set; } = null!;
    public IRelayCommand SetModeZipCommand    { get; set; } = null!;

    /// <summary>
    /// With one entry this reads "1 file selected"; with zero it reads "0 files selected".
    /// </summary>
    public string FileCountLabel => _entries.Count == 1
        ? "1 file selected"
        : $"{_entries.Count} files selected";

    public ShareBundleViewModel(
        SecureExportService export,
        IEnumerable<VaultEntry> entries)
    {
        _export  = export;
        // Folders are dropped once, here, so every later count and export sees only file entries.
        _entries = entries.Where(e => e.IsFile).ToList();
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // Runs against the filtered list, so a selection made only of folders also stops here.
        if (_entries.Count == 0)
        {
            SetError("No files selected for export.");
            return;
        }
        ClearError();
        // Created before branching because both export paths read _cts!.Token and rely on it being
        // set.
        _cts = new CancellationTokenSource();

        if (ModeBundle) await ExportBundleAsync();
        else            await ExportZipAsync();
    }

    private async Task ExportBundleAsync()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Save encrypted bundle",
            Filter     = "VaultNX Bundle|*.avb",
            DefaultExt = "avb",
            FileName   = "vault-share.avb",
        };
        // Dismissing the dialog returns without touching the busy flag or the status message.
        if (dlg.ShowDialog() != true) return;

        IsExporting = true;
        ExportDone  = false;
        Percent     = 0;

        // Progress<T> posts its callback to the context it was created on, here the calling UI
        // thread, which keeps bound properties updated from that thread.
        var progress = new Progress<(int pct, string file)>(r =>
        {
            Percent     = r.pct;
            CurrentFile = r.file;
        });

        try
        {
            string key = await _export.ExportBundleAsync(
                _entries.Select(e => e.Id),
                dlg.FileName, progress, _cts!.Token);

            // The key returned by the service is kept only in this property for display and
            // copying.
            OneTimeKey  = key;
            KeyReady    = true;
            ExportDone  = true;
            StatusMessage = "Bundle exported — share the key separately from the file.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Export cancelled.";
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            // Runs after success, cancellation and error alike, so the busy flag clears and the
            // bar resets to 0 in every case.
            IsExporting = false;
            Percent     = 0;
        }
    }

    private async Task ExportZipAsync()
    {
        // Emptiness is checked first, so two blank fields report a missing password rather than a
        // match.
        if (string.IsNullOrEmpty(ZipPassword))
        {
            SetError("Enter a password for the ZIP file.");
            return;
        }
        // Ordinal comparison; a mismatch stops before the save dialog opens.
        if (ZipPassword != ZipPassword2)
        {
            SetError("Passwords do not match.");
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Save encrypted ZIP",
            Filter     = "ZIP Archive|*.zip",
            DefaultExt = "zip",
            FileName   = "vault-share.zip",
        };
        if (dlg.ShowDialog() != true) return;

        IsExporting = true;
        ExportDone  = false;
        Percent     = 0;

        var progress = new Progress<(int pct, string file)>(r =>
        {
            Percent     = r.pct;
            CurrentFile = r.file;
        });

        try
        {
            await _export.ExportZipAsync(
                _entries.Select(e => e.Id),
                dlg.FileName,
                ZipPassword,
                IsLegacyZipSelected,
                progress,
                _cts!.Token);

            ExportDone    = true;
            StatusMessage = "Encrypted ZIP exported successfully.";
            // Clear password fields after export
            ZipPassword   = "";
            ZipPassword2  = "";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Export cancelled.";
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            IsExporting = false;
            Percent     = 0;
        }
    }

    [RelayCommand]
    private void CopyKey()
    {
        // An empty key is skipped, so copying before a bundle export leaves the clipboard
        // unchanged.
        if (!string.IsNullOrEmpty(OneTimeKey))
            System.Windows.Clipboard.SetText(OneTimeKey);
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();
}
