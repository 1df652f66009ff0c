using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EvlaVio.UI.Controls;

/// <summary>
/// A password box whose text can be revealed. The text lies in a plain text box only while it is
/// revealed; SecurePassword always reads the password box.
/// </summary>
public partial class RevealPasswordBox : UserControl
{
    public static readonly RoutedEvent PasswordChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(PasswordChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RevealPasswordBox));

    private bool _syncing;

    public RevealPasswordBox() => InitializeComponent();

    public event RoutedEventHandler PasswordChanged
    {
        add    => AddHandler(PasswordChangedEvent, value);
        remove => RemoveHandler(PasswordChangedEvent, value);
    }

    public SecureString SecurePassword => HiddenBox.SecurePassword;

    /// <summary>The plain text, for the strength meter.</summary>
    public string Password => HiddenBox.Password;

    public void Clear()
    {
        HiddenBox.Clear();
        ShownBox.Clear();
    }

    private void HiddenBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(PasswordChangedEvent, this));
    }

    private void ShownBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        HiddenBox.Password = ShownBox.Text;
    }

    private void Reveal_Changed(object sender, RoutedEventArgs e)
    {
        bool reveal = ((ToggleButton)sender).IsChecked == true;
        _syncing = true;
        ShownBox.Text = reveal ? HiddenBox.Password : "";
        _syncing = false;
        ShownBox.Visibility  = reveal ? Visibility.Visible : Visibility.Collapsed;
        HiddenBox.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
        ((UIElement)(reveal ? ShownBox : HiddenBox)).Focus();
    }
}
