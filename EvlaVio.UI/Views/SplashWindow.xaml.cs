using System.Windows;

namespace EvlaVio.UI.Views;

/// <summary>The start-up window: a progress bar and the step App is on.</summary>
public partial class SplashWindow : Window
{
    public SplashWindow() => InitializeComponent();

    public void UpdateProgress(int percent, string status)
    {
        Progress.Value = percent;
        StatusText.Text = status;
    }

    /// <summary>Shows the bar full for a moment, then closes.</summary>
    public async Task CompleteAndCloseAsync()
    {
        UpdateProgress(100, "Ready");
        await Task.Delay(250);
        Close();
    }
}
