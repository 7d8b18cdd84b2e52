using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorroRen.Views.Controls;

/// <summary>
/// The drag ghost that follows the cursor while a tile is dragged: a rounded
/// royal-blue pill with a small icon and the given label. Hit-test invisible,
/// so it never steals the drag's own mouse events or blocks a drop beneath it.
/// </summary>
public sealed class DragAdorner : Adorner
{
    private readonly string _label;
    private Point _position;

    private static readonly Typeface Font = new(new FontFamily("Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    // Frozen brushes, shared by every ghost.
    private static readonly Brush Fill =
        Freeze(Color.FromArgb(235, 37, 99, 235));
    private static readonly Brush IconFill = Freeze(Colors.White);

    private static Brush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    public DragAdorner(UIElement adornedElement, string label)
        : base(adornedElement)
    {
        _label = label;
        // Without this the ghost would sit under the cursor and catch the hit tests meant for the
        // drop target beneath it.
        IsHitTestVisible = false;
    }

    /// <summary>Moves the ghost to the given position and redraws it.</summary>
    public void UpdatePosition(Point position)
    {
        _position = position;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Needed so the text is laid out at the monitor's actual scale.
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var text = new FormattedText(_label,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Font, 13, Brushes.White, ppd);

        const double iconBox = 14, gap = 8, padX = 14, padY = 8;
        // Width is the left padding, the icon, the text and 24 more for the gap and right padding;
        // a 60-wide label gives 14 + 14 + 60 + 24 = 112.
        double width = padX + iconBox + text.Width + 24;
        // At least 34 tall, so a short or empty label keeps the pill shape.
        double height = Math.Max(text.Height + padY * 2, 34);
        // Offset 16 right and 16 down from the cursor, so the ghost trails it instead of covering
        // it.
        var origin = new Point(_position.X + 16, _position.Y + 16);
        var pill = new Rect(origin, new Size(width, height));

        dc.DrawRoundedRectangle(Fill, null, pill, 10, 10);

        // Icon: a rounded square with a small bar above it, drawn plainly.
        double ix = origin.X + 12, iy = origin.Y + height / 2;
        var icon = new Rect(ix, iy - 7, iconBox, iconBox);
        var arrow = new Rect(ix + 3, iy - 10, 8, 4);
        dc.DrawRoundedRectangle(IconFill, null, icon, 2, 2);
        dc.DrawRectangle(IconFill, null, arrow);

        // The text starts 24 past the icon's left edge, which leaves a 10 gap after the 14-wide
        // icon.
        dc.DrawText(text, new Point(ix + 20 + gap - 4,
                                    origin.Y + (height - text.Height) / 2));
    }
}
