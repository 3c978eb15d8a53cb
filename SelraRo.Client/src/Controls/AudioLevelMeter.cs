/*
 * Draws a vertical segmented level meter and converts a requested height into a clamped height for
 * audio controls. The meter fits as many segments as the height allows, from 3 to 12, stacks them
 * from the bottom and lights those below Level, with the top two in a separate high brush. The
 * converter subtracts a fixed reservation and keeps the result within a fixed range.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Media;

namespace SelraRo.Client.Controls;

public sealed class AudioLevelMeter : System.Windows.FrameworkElement
{
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(nameof(Level), typeof(double), typeof(AudioLevelMeter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    private static readonly Brush Off = Frozen("#35434B");
    private static readonly Brush Normal = Frozen("#22BFEA");
    private static readonly Brush High = Frozen("#E5B75B");
    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    private static Brush Frozen(string color)
    {
        var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
        brush.Freeze(); return brush;
    }
    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);
        // One segment per 4 pixels, counting the 2-pixel gaps: a height of 30 gives 8 segments of
        // 2 pixels, while a height of 70 gives 18, which is capped at 12 segments of 4 pixels.
        var segments = Math.Clamp((int)((ActualHeight + 2) / 4), 3, 12);
        double segmentHeight = Math.Max(1, (ActualHeight - (segments - 1) * 2) / segments);
        for (var index = 0; index < segments; index++)
        {
            // A segment lights when Level is above its fraction of the whole. With 8 segments and
            // Level 0.5, indices 0 to 3 light up and index 4 (4/8) does not. Level 0 lights none,
            // and any Level of 1 or more lights all of them, including the two high segments at
            // the top.
            dc.DrawRoundedRectangle(
                Level > index / (double)segments ? index >= segments - 2 ? High : Normal : Off,
                null,
                new Rect(0, Math.Max(0, ActualHeight - segmentHeight - index * (segmentHeight + 2)), ActualWidth, segmentHeight),
                1,
                1);
        }
    }
}

public sealed class AudioControlHeightConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        const double allocated = 70;
        // Anything that isn't a positive, finite double falls back to 70.
        if (value is not double requested || !double.IsFinite(requested) || requested <= 0) return allocated;
        var reserved = 110;
        // Reserves 110 and keeps the rest between 18 and 96: a request of 150 gives 40, 100 gives
        // 18, and 300 gives 96.
        return Math.Clamp(requested - reserved, 18, 96);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
}
