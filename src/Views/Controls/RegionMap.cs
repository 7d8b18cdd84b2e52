/*
 * Draws a clickable region map from outline data that the static constructor loads once into
 * shared lists, so every instance reuses the same polygons and border lines. Two comma-separated
 * string properties drive the drawing: ValidRegions decides which regions respond and look active,
 * and SelectedRegions decides which ones get the strong fill. Mouse moves hit-test the polygons in
 * design coordinates to track the hover region and the cursor. A left click on a valid region
 * passes its id to ToggleCommand. The map never writes SelectedRegions itself, so the selection
 * changes only when the bound source updates.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

namespace DorroRen.Views.Controls;

/// <summary>
/// A US region picker: Alaska, the mainland regions, Hawaii & Guam and the
/// Caribbean, drawn as filled region outlines loaded from
/// Assets/us-region-map-data.txt, with border lines and region labels on top.
/// Click a valid region to toggle it through ToggleCommand.
/// </summary>
public sealed class RegionMap : FrameworkElement
{
    // Logical design coordinates (640x480).
    private const double DesignW = 640, DesignH = 480;
    /// <summary>
    /// Upper bound on the laid-out width; the height always follows from the 640x480 aspect ratio.
    /// </summary>
    private const double DesignMaxWidth = 440;
    // Region blue.
    private static readonly Color BlueC = Color.FromRgb(0x25, 0x63, 0xEB);

    // Region labels, placed by id in design coordinates.
    private static readonly (string id, string text, Point at)[] Labels = {
        ("pacific", "Pacific", new(88, 172)),
        ("mountain", "Mountain", new(205, 172)),
        ("central", "Central", new(320, 172)),
        ("eastern", "Eastern", new(465, 172)),
        ("alaska", "Alaska", new(110, 400)),
        ("hawaii", "Hawaii & Guam", new(295, 438)),
        ("caribbean", "Caribbean", new(532, 448)),
    };

    /// <summary>
    /// One named region from the data file; a region can own several separate outlines, each closed
    /// into a polygon in design coordinates.
    /// </summary>
    private sealed class Region
    {
        public string Id = "";
        public List<Point[]> Polygons = new();
    }

    /// <summary>
    /// Filled by LoadData once per process and shared by every instance; load order decides which
    /// region wins a hit test where outlines overlap.
    /// </summary>
    private static readonly List<Region> _regions = new();
    /// <summary>
    /// Open polylines taken from "__borders__" lines, stroked above the fills and never used for
    /// hit testing.
    /// </summary>
    private static readonly List<Point[]> _borders = new();
    /// <summary>
    /// _loaded stops a second load attempt; _hasData becomes true only when the whole file is read
    /// without an exception and yields at least one region.
    /// </summary>
    private static bool _loaded, _hasData;

    /// <summary>
    /// Id of the region under the pointer, valid or not; null outside every region or after the
    /// pointer leaves the control.
    /// </summary>
    private string? _hover;

    /// <summary>
    /// Comma-separated region ids, matched case-insensitively; entries are not trimmed, so in
    /// "pacific, central" the second entry is " central" and that region never shows as selected.
    /// </summary>
    public static readonly DependencyProperty SelectedRegionsProperty =
        DependencyProperty.Register(nameof(SelectedRegions), typeof(string), typeof(RegionMap),
            new FrameworkPropertyMetadata("",
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Same format as SelectedRegions, but an empty string makes every region valid rather than
    /// none.
    /// </summary>
    public static readonly DependencyProperty ValidRegionsProperty =
        DependencyProperty.Register(nameof(ValidRegions), typeof(string), typeof(RegionMap),
            new FrameworkPropertyMetadata("",
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Receives the clicked region id as its parameter; it has no render flag because it does not
    /// affect drawing.
    /// </summary>
    public static readonly DependencyProperty ToggleCommandProperty =
        DependencyProperty.Register(nameof(ToggleCommand), typeof(ICommand), typeof(RegionMap),
            new PropertyMetadata(null));

    static RegionMap()
    {
        LoadData();
    }

    public string SelectedRegions
    {
        get => (string)GetValue(SelectedRegionsProperty);
        set => SetValue(SelectedRegionsProperty, value);
    }

    public string ValidRegions
    {
        get => (string)GetValue(ValidRegionsProperty);
        set => SetValue(ValidRegionsProperty, value);
    }

    public ICommand? ToggleCommand
    {
        get => (ICommand?)GetValue(ToggleCommandProperty);
        set => SetValue(ToggleCommandProperty, value);
    }

    /// <summary>
    /// Rebuilt from the property string on every read, so OnRender takes one copy per pass instead
    /// of reading it once per region.
    /// </summary>
    private HashSet<string> SelectedSet => new(SelectedRegions
        .Split(',', StringSplitOptions.RemoveEmptyEntries),
        StringComparer.OrdinalIgnoreCase);
    private HashSet<string> ValidSet => new(ValidRegions
        .Split(',', StringSplitOptions.RemoveEmptyEntries),
        StringComparer.OrdinalIgnoreCase);

    private static void LoadData()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            // Each data line reads "id|polyline;polyline;..." where a polyline is space-separated
            // "x,y" pairs; blank lines, lines starting with '#' and lines without '|' are skipped.
            var res = Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/us-region-map-data.txt"));
            if (res == null) return;
            using var reader = new StreamReader(res.Stream);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int bar = line.IndexOf('|');
                if (bar < 0) continue;
                var code = line[..bar].Trim();
                // Polylines with fewer than two parsed points are dropped, which guarantees that
                // BuildGeometry always has a first point; a line left with none adds nothing.
                var polys = line[(bar + 1)..]
                    .Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(ParsePolyline)
                    .Where(p => p.Length >= 2)
                    .ToList();
                if (!polys.Any()) continue;
                if (code == "__borders__")
                    _borders.AddRange(polys);
                else
                    _regions.Add(new Region { Id = code, Polygons = polys });
            }
            // An exception anywhere in the read skips this line, leaving _hasData false, so the
            // map measures to zero and draws nothing.
            _hasData = _regions.Count > 0;
        }
        catch { }
    }

    /// <summary>
    /// Tokens without a comma, or with a coordinate that fails invariant-culture parsing, are
    /// skipped silently, so "10,20 bad 30,40" yields two points.
    /// </summary>
    private static Point[] ParsePolyline(string s)
    {
        var pts = new List<Point>();
        foreach (var tok in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int comma = tok.IndexOf(',');
            if (comma >= 0 &&
                double.TryParse(tok[..comma], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(tok[(comma + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                pts.Add(new Point(x, y));
        }
        return pts.ToArray();
    }

    protected override Size MeasureOverride(Size available)
    {
        if (!_hasData) return new Size(0, 0);
        // Keep the 640x480 design aspect, with the width capped at
        // DesignMaxWidth.
        double w = double.IsInfinity(available.Width)
            ? DesignMaxWidth : Math.Min(available.Width, DesignMaxWidth);
        // For example, 600 available gives 440x330, 320 available gives 320x240, and an unbounded
        // width gives 440x330.
        return new Size(w, w * DesignH / DesignW);
    }

    /// <summary>
    /// Maps design units to device-independent pixels, e.g. 440 wide gives 0.6875; it stays zero
    /// before the first layout, so rendering and hit testing stop early.
    /// </summary>
    private double Scale => ActualWidth > 0
        ? ActualWidth / DesignW : 0;

    private static Brush Frozen(byte a, byte r, byte g, byte b)
    {
        var c = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        c.Freeze(); return c;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!_hasData || Scale <= 0) return;
        double s = Scale;
        var sel = SelectedSet;
        var valid = ValidSet;

        // Regions: blue fill with a blue stroke. Invalid regions are a faint
        // white; hover raises the fill opacity; selected regions get a
        // stronger fill and a full-opacity, wider stroke.
        foreach (var r in _regions)
        {
            bool isValid = valid.Count == 0 || valid.Contains(r.Id);
            bool isSel = sel.Contains(r.Id);
            bool isHover = _hover == r.Id;
            // Fill alpha: a valid unselected region uses 41, or 82 under hover; a selected one
            // uses 128, or 158 under hover; an invalid one uses 10 whether hovered or selected.
            var fill = !isValid ? Frozen(10, 255, 255, 255)
                     : isSel ? Frozen(isHover ? (byte)158 : (byte)128, BlueC.R, BlueC.G, BlueC.B)
                     : Frozen(isHover ? (byte)82 : (byte)41, BlueC.R, BlueC.G, BlueC.B);
            // Stroke widths scale with s, so at 0.6875 a selected outline is 0.55 wide and an
            // unselected one is about 0.34.
            var stroke = isValid
                ? (isSel ? new Pen(Frozen(255, BlueC.R, BlueC.G, BlueC.B), 0.8 * s)
                         : new Pen(Frozen(128, BlueC.R, BlueC.G, BlueC.B), 0.5 * s))
                : new Pen(Frozen(31, 255, 255, 255), 0.5 * s);
            stroke.Freeze();
            foreach (var poly in r.Polygons)
                dc.DrawGeometry(fill, stroke, BuildGeometry(poly, s, close: true));
        }

        // Borders: near-black, round caps and joins, drawn above the fills.
        var borderPen = new Pen(Frozen(217, 0, 0, 0), 1.4 * s)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
          LineJoin = PenLineJoin.Round };
        borderPen.Freeze();
        foreach (var pts in _borders)
            dc.DrawGeometry(null, borderPen, BuildGeometry(pts, s, close: false));

        // Labels: 11px Segoe UI SemiBold white, dimmer for invalid regions,
        // drawn on top.
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var labelTf = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // Labels come from the fixed table even for ids that the data file lacks; each is dimmed
        // unless ValidRegions is empty or lists its id.
        foreach (var (id, text, at) in Labels)
        {
            var brush = Frozen((byte)(valid.Count == 0 || valid.Contains(id) ? 217 : 89), 255, 255, 255);
            var ft = new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, labelTf, 11, brush, ppd);
            // Centres the text on the scaled anchor: at s = 0.6875, Pacific (88,172) centres on
            // (60.5, 118.25).
            dc.DrawText(ft, new Point(at.X * s - ft.Width / 2, at.Y * s - ft.Height / 2));
        }
    }

    private static StreamGeometry BuildGeometry(Point[] pts, double s, bool close)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The two flags make the figure filled and closed back to the first point, so borders
            // pass false and stay open, unfilled strokes.
            ctx.BeginFigure(new Point(pts[0].X * s, pts[0].Y * s), close, close);
            for (int i = 1; i < pts.Length; i++)
                ctx.LineTo(new Point(pts[i].X * s, pts[i].Y * s), true, false);
        }
        geo.Freeze();
        return geo;
    }

    /// <summary>
    /// Converts the pointer back into design coordinates and returns the first region in load order
    /// whose polygon contains it.
    /// </summary>
    private string? RegionAt(Point p)
    {
        double s = Scale;
        if (s <= 0) return null;
        var design = new Point(p.X / s, p.Y / s);
        foreach (var r in _regions)
            foreach (var poly in r.Polygons)
                if (PointInPolygon(design, poly))
                    return r.Id;
        return null;
    }

    /// <summary>
    /// Even-odd ray casting: each edge crossed by a ray running right from p flips the flag, so an
    /// odd count means inside. The first test passes only when the edge's ends lie on opposite
    /// sides of p.Y, so the division never sees equal Y values.
    /// </summary>
    private static bool PointInPolygon(Point p, Point[] poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var hit = RegionAt(e.GetPosition(this));
        var inBounds = hit != null && (ValidSet.Count == 0 || ValidSet.Contains(hit));
        Cursor = inBounds ? Cursors.Hand : Cursors.Arrow;
        // Redraws only when the hovered id changes, not on every move within the same region.
        if (hit != _hover) { _hover = hit; InvalidateVisual(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Clears the hover so that no region stays highlighted after the pointer exits.
        if (_hover != null) { _hover = null; InvalidateVisual(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var hit = RegionAt(e.GetPosition(this));
        // Invalid regions are hit but ignored for clicks, which matches the arrow cursor shown
        // over them.
        if (hit != null && (ValidSet.Count == 0 || ValidSet.Contains(hit)))
        {
            // Nothing happens when no command is bound or when CanExecute refuses this id.
            if (ToggleCommand?.CanExecute(hit) == true)
                ToggleCommand.Execute(hit);
        }
        base.OnMouseLeftButtonDown(e);
    }
}
