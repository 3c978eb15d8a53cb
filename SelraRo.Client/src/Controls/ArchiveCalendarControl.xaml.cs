/*
 * A WPF month calendar for a camera archive: it shows a Monday-first grid of six weeks and marks
 * the days whose dates appear in the bound CameraCellViewModel's ArchiveRecordedDays. Navigation
 * cannot move past the current month in the device's time zone, and days after today cannot be
 * selected. RefreshDays rebuilds the Days collection after every state change. It also runs when
 * the data context reports a new calendar revision or camera, while the control keeps a
 * subscription to that context from load until unload. Month changes and day clicks are reported
 * through the DisplayMonthChanged and DaySelected events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SelraRo.Client.Models;

namespace SelraRo.Client.Controls;

public partial class ArchiveCalendarControl : UserControl
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Today is computed at this fixed offset instead of the machine's local time zone, so the
    /// grid, the Next button limit and the future-day checks do not depend on where the client
    /// runs.
    /// </summary>
    private static readonly TimeSpan DeviceUtcOffset = TimeSpan.FromHours(5);

    /// <summary>
    /// This is kept so the handler can be detached from the previous context when the DataContext
    /// changes or the control unloads.
    /// </summary>
    private INotifyPropertyChanged? _observedContext;

    private DateTime _displayDate;
    private DateTime? _selectedDate;

    public ArchiveCalendarControl()
    {
        InitializeComponent();
        _displayDate = DeviceToday();
        DataContextChanged += OnDataContextChanged;
        Unloaded += (_, _) => ObserveContext(null);
        Loaded += (_, _) => ObserveContext(DataContext as INotifyPropertyChanged);
        // This may return early if the named template elements are not yet available; later calls
        // fill the grid once they exist.
        RefreshDays();
    }

    public ObservableCollection<ArchiveCalendarDay> Days { get; } = [];

    public DateTime DisplayDate => _displayDate;

    public DateTime? SelectedDate => _selectedDate;

    public event EventHandler<ArchiveCalendarMonthChangedEventArgs>? DisplayMonthChanged;

    public event EventHandler<ArchiveCalendarDaySelectedEventArgs>? DaySelected;

    public void SetDisplayDate(DateTime date, bool notify = false)
    {
        // Only the year and month matter, so the day is reset to 1; passing the current month
        // rebuilds the grid but raises no event.
        var normalized = new DateTime(date.Year, date.Month, 1);
        if (normalized == new DateTime(_displayDate.Year, _displayDate.Month, 1))
        {
            RefreshDays();
            return;
        }

        _displayDate = normalized;
        RefreshDays();
        if (notify)
        {
            DisplayMonthChanged?.Invoke(this, new ArchiveCalendarMonthChangedEventArgs(_displayDate));
        }
    }

    public void SetSelectedDate(DateTime? date)
    {
        // The time of day is dropped so the comparison with grid cells, which are all midnight
        // values, can match.
        _selectedDate = date?.Date;
        RefreshDays();
    }

    public void RefreshDays()
    {
        if (MonthTitle is null)
        {
            return;
        }

        var firstOfMonth = new DateTime(_displayDate.Year, _displayDate.Month, 1);
        var monthName = RussianCulture.DateTimeFormat.GetMonthName(firstOfMonth.Month);
        MonthTitle.Text = RussianCulture.TextInfo.ToTitleCase(monthName);
        YearTitle.Text = firstOfMonth.ToString("yyyy", RussianCulture);

        var today = DeviceToday();
        // Forward navigation is disabled once the displayed month reaches the device's current
        // month.
        NextMonthButton.IsEnabled = firstOfMonth < new DateTime(today.Year, today.Month, 1);

        // Monday is first column in Russian locale.
        var leading = ((int)firstOfMonth.DayOfWeek + 6) % 7;
        // Example: if the 1st is a Sunday, DayOfWeek is 0, so leading = (0+6)%7 = 6 and the grid
        // starts on the preceding Monday.
        var gridStart = firstOfMonth.AddDays(-leading);

        var recordedDays = (DataContext as CameraCellViewModel)?.ArchiveRecordedDays;

        Days.Clear();
        // 42 cells are six weeks, enough for up to 6 leading days plus a 31-day month (37 cells);
        // the rest are filled with days of the next month.
        for (var i = 0; i < 42; i++)
        {
            var day = gridStart.AddDays(i).Date;
            var date = DateOnly.FromDateTime(day);
            // Without a CameraCellViewModel context, recordedDays is null and no day is marked as
            // recorded.
            var hasRecording = recordedDays?.Contains(date) == true;
            var isCurrentMonth = day.Month == firstOfMonth.Month && day.Year == firstOfMonth.Year;
            var isToday = day == today;
            var isFuture = day > today;
            var isSelected = _selectedDate is not null && _selectedDate.Value.Date == day;

            Days.Add(new ArchiveCalendarDay(
                day,
                day.Day.ToString(CultureInfo.InvariantCulture),
                isCurrentMonth,
                isToday,
                isFuture,
                hasRecording,
                isSelected,
                day <= today,
                hasRecording ? $"{day:dd.MM.yyyy} · есть архив" : day.ToString("dd.MM.yyyy")));
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ObserveContext(e.NewValue as INotifyPropertyChanged);
        RefreshDays();
    }

    private void ObserveContext(INotifyPropertyChanged? context)
    {
        if (_observedContext is not null)
        {
            _observedContext.PropertyChanged -= Context_PropertyChanged;
        }

        _observedContext = context;

        if (_observedContext is not null)
        {
            _observedContext.PropertyChanged += Context_PropertyChanged;
        }
    }

    private void Context_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CameraCellViewModel.ArchiveCalendarRevision)
            or "Camera")
        {
            // The refresh is queued on the control's dispatcher, so it runs on the UI thread even
            // if the context raises the event from another thread.
            Dispatcher.BeginInvoke(RefreshDays);
        }
    }

    private void PreviousMonth_Click(object sender, RoutedEventArgs e)
    {
        ChangeMonth(-1);
    }

    private void NextMonth_Click(object sender, RoutedEventArgs e)
    {
        ChangeMonth(1);
    }

    private void ChangeMonth(int offset)
    {
        var candidate = new DateTime(_displayDate.Year, _displayDate.Month, 1).AddMonths(offset);
        var maxMonth = new DateTime(DeviceToday().Year, DeviceToday().Month, 1);
        // Moving backward is unbounded; moving forward stops at the device's current month.
        if (candidate > maxMonth)
        {
            return;
        }

        _displayDate = candidate;
        RefreshDays();
        DisplayMonthChanged?.Invoke(this, new ArchiveCalendarMonthChangedEventArgs(_displayDate));
    }

    private void Today_Click(object sender, RoutedEventArgs e)
    {
        SetDisplayDate(DeviceToday(), notify: true);
    }

    private void Day_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ArchiveCalendarDay day } || !day.IsSelectable)
        {
            return;
        }

        // A click on a leading or trailing day from a neighbouring month first switches to that
        // month; DisplayMonthChanged fires before the grid is rebuilt.
        if (!day.IsCurrentMonth)
        {
            _displayDate = new DateTime(day.Date.Year, day.Date.Month, 1);
            DisplayMonthChanged?.Invoke(this, new ArchiveCalendarMonthChangedEventArgs(_displayDate));
        }

        _selectedDate = day.Date;
        RefreshDays();
        DaySelected?.Invoke(this, new ArchiveCalendarDaySelectedEventArgs(day.Date));
    }

    /// <summary>
    /// Calendar days are computed in the device's fixed UTC+5 time zone.
    /// </summary>
    private static DateTime DeviceToday()
    {
        var now = DateTimeOffset.UtcNow.ToOffset(DeviceUtcOffset);
        return now.Date;
    }
}

/// <summary>
/// One grid cell; IsSelectable is true for today and earlier days, which Day_Click requires.
/// </summary>
public sealed record ArchiveCalendarDay(
    DateTime Date,
    string DayLabel,
    bool IsCurrentMonth,
    bool IsToday,
    bool IsFuture,
    bool HasRecording,
    bool IsSelected,
    bool IsSelectable,
    string ToolTip);

public sealed class ArchiveCalendarMonthChangedEventArgs : EventArgs
{
    public ArchiveCalendarMonthChangedEventArgs(DateTime displayDate)
    {
        DisplayDate = displayDate;
    }

    public DateTime DisplayDate { get; }
}

public sealed class ArchiveCalendarDaySelectedEventArgs : EventArgs
{
    public ArchiveCalendarDaySelectedEventArgs(DateTime selectedDate)
    {
        SelectedDate = selectedDate;
    }

    public DateTime SelectedDate { get; }
}
