/*
 * A modal dialog that asks whether closing should hide the app in the tray or exit, and hands the
 * choice and the remember flag back to the caller.
 */
using System.Windows;
using System.Windows.Input;

namespace Obtetec.Views;

/// <summary>Asked when closing: minimize to tray, or really exit.</summary>
public partial class ClosePrompt : Window
{
    public CloseChoice Choice { get; private set; }

    public bool Remember => RememberBox.IsChecked == true;

    public ClosePrompt()
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            // Closing without setting DialogResult makes ShowDialog return false and leaves Choice
            // at its default.
            if (e.Key == Key.Escape) Close();   // esc cancels
        };
    }

    private void Done(CloseChoice choice)
    {
        Choice = choice;
        // Setting DialogResult closes the modal window, and ShowDialog returns true.
        DialogResult = true;
    }

    private void Tray_Click(object sender, RoutedEventArgs e) => Done(CloseChoice.Tray);
    private void Exit_Click(object sender, RoutedEventArgs e) => Done(CloseChoice.Exit);
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
