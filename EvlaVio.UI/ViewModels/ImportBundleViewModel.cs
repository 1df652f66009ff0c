/*
 * Collects a bundle file path, its key text and a destination folder, then hands all three to
 * SecureExportService.ImportBundleAsync. The browse commands fill the path properties from Windows
 * file and folder dialogs. ImportAsync checks that all three are set, marks the view model busy,
 * feeds reported percentages into Percent and turns any exception into a translated error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvlaVio.Core.Services;

namespace EvlaVio.UI.ViewModels;

/// <summary>ImportBundleDialog's data: a bundle file, its one-time key and a destination folder.</summary>
public sealed partial class ImportBundleViewModel : BaseViewModel
{
    private readonly SecureExportService _export;

    [ObservableProperty] private string _bundlePath = "";
    [ObservableProperty] private string _keyText = "";
    [ObservableProperty] private string _destinationFolder = "";
    [ObservableProperty] private double _percent;

    public ImportBundleViewModel(SecureExportService export) => _export = export;

    [RelayCommand]
    private void BrowseBundle()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Open bundle", Filter = "VaultNX Bundle|*.avb|All files|*.*" };
        if (dlg.ShowDialog() == true) BundlePath = dlg.FileName;
    }

    [RelayCommand]
    private void BrowseDestination()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Extract into" };
        if (dlg.ShowDialog() == true) DestinationFolder = dlg.FolderName;
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        ClearError();
        // Only the key is trimmed for this check, so a key made only of whitespace counts as
        // empty.
        if (BundlePath.Length == 0 || KeyText.Trim().Length == 0 || DestinationFolder.Length == 0)
        {
            SetError("Choose the bundle file, paste its key and choose where to extract it.");
            return;
        }

        IsBusy = true;
        Percent = 0;
        try
        {
            // Progress<T> posts reports to the synchronization context it is created on, so
            // Percent is set there; the file name in each report is ignored.
            var progress = new Progress<(int pct, string file)>(r => Percent = r.pct);
            await _export.ImportBundleAsync(BundlePath, KeyText, DestinationFolder, progress);
            StatusMessage = $"Bundle imported into {DestinationFolder}.";
        }
        catch (Exception ex)
        {
            SetError(ErrorTranslator.Translate(ex, "bundle import"));
        }
        finally { IsBusy = false; }
    }
}
