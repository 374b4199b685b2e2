namespace Obtetec.Views;

using System.Windows;
using System.Windows.Input;

/// <summary>
/// 启动关卡：询问是否以管理员身份继续，或改走只读浏览。
/// </summary>
public partial class StartupGate : Window
{
    /// <summary>勾选「下次启动不再询问」。</summary>
    public bool Remember { get; private set; }

    /// <summary>改走只读。</summary>
    public bool BrowseOnly { get; private set; }

    /// <summary>
    /// Setting DialogResult closes the dialog, so each button handler ends by setting it.
    /// </summary>
    public StartupGate() => InitializeComponent();

    private void Border_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so only left presses are wired here.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Elevate_Click(object sender, RoutedEventArgs e)
    {
        Remember = RememberBox.IsChecked == true;
        DialogResult = true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        BrowseOnly = true;
        // Closing the window without a button also yields false, so BrowseOnly is what
        // distinguishes choosing browse.
        DialogResult = false;
    }
}
