/*
 * Shows the settings view model and hands it the NAS password box, which SaveConnectionAsync reads
 * directly for a new password.
 */
using System.Windows;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.NasPasswordBox = NasPasswordBox;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
