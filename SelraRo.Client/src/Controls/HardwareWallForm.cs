/*
 * Builds a borderless modal form in code: a draggable heading, a scrolling stack of labelled
 * fields, and an error line with close and submit buttons at the bottom. Callers add fields
 * through the helper methods and assign OnSubmit. Submitting runs that callback; if it succeeds
 * the dialog closes with a true result, and if it throws, the exception message appears in the
 * error line and the form stays open. The Integer and Decimal helpers throw messages that are
 * meant for that error line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SelraRo.Client.Controls;

public sealed class HardwareWallForm : Window
{
    private readonly StackPanel fields = new();
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Foreground = HardwareWallWorkspace.Brush("#FF9A90"), Margin = new Thickness(0, 8, 0, 8) };
    private readonly Button submit;
    /// <summary>
    /// True while OnSubmit is running; it blocks a second submit, the close button and window
    /// closing.
    /// </summary>
    private bool submitting;
    public Func<Task>? OnSubmit { get; set; }

    public HardwareWallForm(Window owner, string title, string description, string action = "Применить")
    {
        Owner = owner;
        Title = title;
        Width = 560;
        // Caps the window 60 below the work area while letting its height follow its content.
        MaxHeight = SystemParameters.WorkArea.Height - 60;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = HardwareWallWorkspace.Brush("#182126");
        Foreground = HardwareWallWorkspace.Brush("#D8E3E8");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 12;
        // The theme must be merged before any Button call, because Button looks up the WallButton
        // style in these resources.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/SelraRo.Client;component/Controls/HardwareWallTheme.xaml", UriKind.Relative) });
        var root = new DockPanel { Margin = new Thickness(22) };
        var heading = new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        // The window has no title bar, so dragging the heading moves it; DragMove is only called
        // while the left button is down, as that method requires.
        heading.MouseLeftButtonDown += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);

        var bottom = new StackPanel { };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(error);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        bottom.Children.Add(actions);
        var cancel = Button("Закрыть", () => { if (!submitting) Close(); });
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        submit = Button(action, async () =>
        {
            if (submitting) return;
            submitting = true; submit.IsEnabled = false; cancel.IsEnabled = false; error.Text = "";
            // The flag is cleared before DialogResult is set because setting it closes the window,
            // and the Closing handler would otherwise cancel that close.
            try { if (OnSubmit != null) await OnSubmit(); submitting = false; DialogResult = true; }
            catch (Exception ex) { error.Text = ex.Message; }
            finally { submitting = false; submit.IsEnabled = true; cancel.IsEnabled = true; }
        });
        submit.IsDefault = true;
        actions.Children.Add(submit);

        var scroll = new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 250) };
        // Added last, so the DockPanel's last-child fill gives the scrolling fields all the space
        // between the heading and the bottom panel.
        root.Children.Add(scroll);
        if (description.Length > 0) fields.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Foreground = HardwareWallWorkspace.Brush("#91A6B2"), Margin = new Thickness(0, 0, 0, 14) });
        Content = new Border { BorderBrush = HardwareWallWorkspace.Brush("#45555F"), BorderThickness = new Thickness(1), Child = root };
        // Stops any close, including Escape or the system close, while a submission is still
        // running.
        Closing += (_, e) => { if (submitting) e.Cancel = true; };
    }

    /// <summary>
    /// Hides submit, so only the close button remains and Enter no longer triggers a submission.
    /// </summary>
    public void ReadOnly() => submit.Visibility = System.Windows.Visibility.Collapsed;
    public Button Button(string text, Action action)
    {
        var button = new Button { Content = text, Style = (Style)Resources["WallButton"] };
        button.Click += (_, _) => action();
        return button;
    }
    public void Add(UIElement element) => fields.Children.Add(element);
    public T Field<T>(string label, T control) where T : FrameworkElement
    {
        fields.Children.Add(new TextBlock { Text = label, Foreground = HardwareWallWorkspace.Brush("#91A6B2"), Margin = new Thickness(0, 10, 0, 5) });
        fields.Children.Add(control);
        return control;
    }
    public TextBox Text(string label, string text = "", bool multiline = false) => Field(label, new TextBox { Text = text, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 86 : 32 });
    /// <summary>
    /// Formats with up to two decimals in invariant culture: 3.14159 shows as "3.14" and 2 shows as
    /// "2".
    /// </summary>
    public TextBox Number(string label, double value) => Text(label, value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// Parses with the current culture and accepts the bounds themselves; a non-number or a value
    /// out of range throws, with a message meant for the error line.
    /// </summary>
    public static int Integer(TextBox field, int minimum, int maximum)
    {
        if (!int.TryParse(field.Text, out var parsed) || parsed < minimum || parsed > maximum) throw new InvalidOperationException($"Введите целое число от {minimum} до {maximum}.");
        return parsed;
    }
    public static double Decimal(TextBox field, double minimum, double maximum)
    {
        // Commas become dots before an invariant parse, so "2,5" reads as 2.5. Infinity, NaN and
        // values outside the inclusive bounds throw.
        if (!double.TryParse(field.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed) || parsed < minimum || parsed > maximum)
            throw new InvalidOperationException($"Введите число от {minimum} до {maximum}.");
        return parsed;
    }
    public ComboBox Select(string label, IEnumerable<object> values, int selected = 0) => Field(label, new ComboBox { ItemsSource = values, SelectedIndex = selected });
    /// <summary>
    /// Unlike Field, adds no separate label, because the checkbox shows its own text.
    /// </summary>
    public CheckBox Check(string label, bool value)
    {
        var checkbox = new CheckBox { Content = label, IsChecked = value };
        fields.Children.Add(checkbox); return checkbox;
    }
}
