using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using EvlaVio.Core.Services;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views;

/// <summary>
/// The vault browser. Closing it only hides it, so the tray can show the same window again; the
/// app ends from the tray's Exit.
/// </summary>
public partial class MainWindow : Window
{
    private readonly VaultBrowserViewModel _vm;
    private readonly VaultService _vault;

    public MainWindow(VaultBrowserViewModel vm, VaultService vault)
    {
        InitializeComponent();
        _vm = vm;
        _vault = vault;
        DataContext = vm;
        // The tray's windows take this one as Owner, which WPF refuses while it has no handle.
        new WindowInteropHelper(this).EnsureHandle();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        _vm.OpenEntryCommand.Execute(EntryList.SelectedItem);

    /// <summary>Asks for the master password, as the tray's Unlock does.</summary>
    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        if (_vault.IsUnlocked) return;
        new LoginWindow(App.GetService<LoginViewModel>()) { Owner = this }.ShowDialog();
    }
}
