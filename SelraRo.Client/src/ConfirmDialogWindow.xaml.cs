/*
 * Shows a borderless confirmation with the given title, message and confirm caption; confirming
 * sets the dialog result true, while cancel or the header cross set it false.
 */
using System.Windows;
using System.Windows.Input;

namespace SelraRo.Client;

public partial class ConfirmDialogWindow : Window
{
    public ConfirmDialogWindow(string title, string message, string confirmCaption)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmCaption;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging the header moves the window in place of the removed title bar.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
