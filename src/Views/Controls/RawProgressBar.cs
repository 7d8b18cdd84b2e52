using System.Windows;
using System.Windows.Media;

namespace DorroRen.Views.Controls;

/// <summary>
/// The thin rounded progress track used by the tiles, drawn raw rather than
/// via WPF's ProgressBar.
/// </summary>
public sealed class RawProgressBar : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(RawProgressBar),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(
            nameof(Fill), typeof(Brush), typeof(RawProgressBar),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue,
                FrameworkPropertyMetadataOptions.AffectsRender));

    // Faint white track behind the fill.
    private static readonly Brush Track =
        new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public RawProgressBar()
    {
        Height = 5;
        // Calling Freeze on a frozen brush is allowed, so every instance can run this on the
        // shared static brush.
        Track.Freeze();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // Nothing is drawn before layout gives the control a width.
        if (w <= 0)
            return;

        double r = h / 2;           // fully rounded ends
        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, w, h), r, r);
        // Value is a fraction from 0 to 1; anything outside is clamped, so 1.5 draws full and a
        // negative value draws no fill.
        double filled = Math.Clamp(Value, 0.0, 1.0) * w;
        if (filled > 0)
            // At least as wide as the bar is tall, so the rounding reads at
            // low values instead of collapsing to a sliver.
            dc.DrawRoundedRectangle(Fill, null,
                new Rect(0, 0, Math.Max(filled, h), h), r, r);
    }
}
