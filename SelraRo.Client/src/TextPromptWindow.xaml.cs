/*
 * Asks for one line of text under a title and a prompt, with an optional "add to favourites"
 * choice. Confirming, possible only with a non-blank text, sets the dialog result true and keeps
 * the trimmed text in ResultText; cancel, Esc or the header cross set it false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelraRo.Client;

public partial class TextPromptWindow : Window
{
    public TextPromptWindow(string title, string prompt, string initialText, bool showFavorite)
    {
        InitializeComponent();
        TitleText.Text = title;
        PromptText.Text = prompt;
        InputBox.Text = initialText;
        FavoriteBox.Visibility = showFavorite ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    public string ResultText { get; private set; } = string.Empty;
    public bool AddToFavorites { get; private set; }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e) =>
        ConfirmButton.IsEnabled = !string.IsNullOrWhiteSpace(InputBox.Text);

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        ResultText = InputBox.Text.Trim();
        AddToFavorites = FavoriteBox.IsChecked == true;
        DialogResult = true;
    }
}
