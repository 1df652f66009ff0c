using System.ComponentModel;
using System.Windows;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views;

/// <summary>
/// The first-run wizard over VaultSetupViewModel's four steps. Password boxes cannot be bound, so
/// they are handed to the view model here.
/// </summary>
public partial class VaultSetupWizard : Window
{
    private readonly VaultSetupViewModel _vm;

    public VaultSetupWizard(VaultSetupViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        vm.NasPasswordBox     = NasPasswordBox;
        vm.NewPasswordBox     = NewPasswordBox;
        vm.ConfirmPasswordBox = ConfirmPasswordBox;
        NewPasswordBox.PasswordChanged += (_, _) => vm.OnPasswordChanged(NewPasswordBox.Password);

        vm.PropertyChanged += OnViewModelChanged;
        ShowStep();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VaultSetupViewModel.CurrentStep)) ShowStep();
    }

    private void ShowStep()
    {
        var steps = new[] { Step1, Step2, Step3, Step4 };
        for (int i = 0; i < steps.Length; i++)
            steps[i].Visibility = _vm.CurrentStep == i + 1 ? Visibility.Visible : Visibility.Collapsed;
        // The last step has no Next: the round trip runs from its own button, then Finish.
        NextButton.Visibility = _vm.CurrentStep < 4 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Finish_Click(object sender, RoutedEventArgs e) => Close();
}
