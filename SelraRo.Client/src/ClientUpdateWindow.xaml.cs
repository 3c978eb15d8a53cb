/*
 * Asks whether to install a newer client version and treats fifteen seconds without an answer as
 * consent. After loading, a 100 ms timer shrinks a bar and counts seconds down; the first of an
 * update click, a later click or the deadline sets the dialog result.
 */
using SelraRo.Contracts;
using System.Windows;
using System.Windows.Threading;

namespace SelraRo.Client;

public partial class ClientUpdateWindow : Window
{
    private static readonly TimeSpan DecisionDelay = TimeSpan.FromSeconds(15);
    private readonly DispatcherTimer _timer;
    private DateTimeOffset _deadline;
    private bool _decided;

    public ClientUpdateWindow(ClientUpdateDescriptor update)
    {
        InitializeComponent();
        VersionText.Text = $"Установлена {ClientProductInfo.Version}  →  доступна {update.Version}";
        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += Countdown_Tick;
        Loaded += (_, _) => StartCountdown();
    }

    private void StartCountdown()
    {
        // Remaining time is measured against the clock rather than summed from ticks, so late
        // ticks cannot stretch the countdown.
        _deadline = DateTimeOffset.UtcNow + DecisionDelay;
        CountdownScale.ScaleX = 1;
        CountdownText.Text = ((int)DecisionDelay.TotalSeconds).ToString();
        _timer.Start();
    }

    private void Countdown_Tick(object? sender, EventArgs e)
    {
        var remaining = _deadline - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            Complete(true);
            return;
        }
        CountdownScale.ScaleX = Math.Clamp(remaining.TotalSeconds / DecisionDelay.TotalSeconds, 0, 1);
        // Rounds up and never shows 0: with 0.3 s left it reads 1.
        CountdownText.Text = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds)).ToString();
    }

    private void Update_Click(object sender, RoutedEventArgs e) => Complete(true);
    private void Later_Click(object sender, RoutedEventArgs e) => Complete(false);

    private void Complete(bool update)
    {
        // Only the first decision counts, so a tick arriving after a click cannot overwrite the
        // result.
        if (_decided)
            return;
        _decided = true;
        _timer.Stop();
        DialogResult = update;
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        base.OnClosed(e);
    }
}
