/*
 * Keeps a nullable day and its dd.MM.yyyy text in step, in both directions. Typed text is parsed
 * and checked by CommitText when focus leaves, on Enter and before the calendar opens; each
 * setting of SelectedDate rewrites the text through DateChanged. The popup calendar writes its
 * picked day back through the same property. The popup is closed whenever the control is hidden or
 * unloaded.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SelraRo.Client.Controls;

public partial class ArchiveDateInput : UserControl
{
    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(
            nameof(SelectedDate),
            typeof(DateTime?),
            typeof(ArchiveDateInput),
            new PropertyMetadata(null, DateChanged));

    public ArchiveDateInput()
    {
        InitializeComponent();
        // The popup is a separate window, so it would otherwise stay open after the control is
        // hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                CalendarPopup.IsOpen = false;
            }
        };
        Unloaded += (_, _) => CalendarPopup.IsOpen = false;
    }

    public DateTime? SelectedDate
    {
        get => (DateTime?)GetValue(SelectedDateProperty);
        // Only assignments through this setter drop the time of day.
        set => SetValue(SelectedDateProperty, value?.Date);
    }

    /// <summary>
    /// Fires only when the value really changes, so it resets the border only then.
    /// </summary>
    private static void DateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var control = (ArchiveDateInput)sender;
        control.DateText.Text = control.SelectedDate?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
        control.Surface.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#3E4B53")!;
    }

    public bool CommitText()
    {
        // Parsing fails on text with single-digit parts or on a day such as 31 in February. Text
        // that parses but names a day after today is also rejected.
        var isValid = DateTime.TryParseExact(
            DateText.Text.Trim(),
            "dd.MM.yyyy",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var date) && date.Date <= DateTime.Today;

        // When the date was set, clearing it runs DateChanged, which empties the box. Restoring
        // the saved text keeps the user's input visible for correction.
        var previousText = DateText.Text;
        SelectedDate = isValid ? date.Date : null;
        if (!isValid)
        {
            DateText.Text = previousText;
        }

        // Runs after DateChanged, so it overrides that method's reset to the normal colour.
        Surface.BorderBrush = (Brush)new BrushConverter().ConvertFromString(isValid ? "#3E4B53" : "#C47963")!;
        return isValid;
    }

    private void Date_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitText();
    }

    private void Date_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitText();
            e.Handled = true;
        }

        if (e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt)
        {
            OpenCalendar();
            e.Handled = true;
        }

        // Not marked handled, so Escape still passes on to the parent.
        if (e.Key == Key.Escape)
        {
            CalendarPopup.IsOpen = false;
        }
    }

    private void Calendar_Click(object sender, RoutedEventArgs e)
    {
        if (CalendarPopup.IsOpen)
        {
            CalendarPopup.IsOpen = false;
            return;
        }

        OpenCalendar();
    }

    private void OpenCalendar()
    {
        // Commits first so the calendar opens on the typed day. Invalid text leaves no date, and
        // the calendar then shows today.
        CommitText();
        Calendar.SetSelectedDate(SelectedDate);
        Calendar.SetDisplayDate(SelectedDate ?? DateTime.Today, false);
        CalendarPopup.IsOpen = true;
    }

    private void Calendar_DaySelected(object sender, ArchiveCalendarDaySelectedEventArgs e)
    {
        SelectedDate = e.SelectedDate;
        CalendarPopup.IsOpen = false;
    }
}
