/*
 * Value converters for XAML bindings that map bound values onto visibility, header text, glyph
 * strings and colour brushes. Most of them check the value's type or exact text and return a
 * fallback, such as Collapsed, an empty string or a dim or transparent brush, when it doesn't
 * match. The brushes they create are made once as frozen statics through Common.Frozen. Binding
 * only runs one way: single-value converters answer ConvertBack with Binding.DoNothing, and
 * multi-value ones throw NotSupportedException.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorroRen.Views.Converters;

/// <summary>
/// Non-empty string -> Visible. Set Invert for the reverse (empty -> Visible).
/// </summary>
public sealed class StringToVisibility : IValueConverter
{
    /// <summary>
    /// Reverses the result, so a null or empty string shows the element and any text hides it.
    /// </summary>
    public bool Invert { get; set; }

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // A non-string value counts as empty, because the as cast yields null.
        bool has = !string.IsNullOrEmpty(value as string);
        if (Invert) has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// DoNothing leaves the source untouched if a two-way binding tries to write back.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}

/// <summary>
/// Value's text == the ConverterParameter's text -> Visible, else Collapsed.
/// </summary>
public sealed class EnumEquals : IValueConverter
{
    /// <summary>
    /// Compares the text forms, so an enum value matches a string parameter of the same name; a
    /// null value with a null parameter also gives Visible.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        (value?.ToString()) == (p?.ToString())
            ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}

/// <summary>
/// Equality of two bound values: values[0]==values[1] -> true.
/// </summary>
public sealed class ValuesEqual : IMultiValueConverter
{
    /// <summary>
    /// Uses object.Equals on the boxed values, so 3 matches 3 but not "3"; any count other than two
    /// gives false.
    /// </summary>
    public object Convert(object[] values, Type t, object p, CultureInfo c) =>
        values.Length == 2 && Equals(values[0], values[1]);

    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}

public sealed class FleetModeStickHeader : IValueConverter
{
    /// <summary>
    /// Only a boxed true selects the unassigned header; false, null and anything else give the
    /// plain one.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is true ? "Unassigned Memory Sticks" : "Memory Sticks";

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}

public sealed class BoolToAccentBrush : IValueConverter
{
    private static readonly System.Windows.Media.Brush Blue =
        Common.Frozen(37, 99, 235);

    /// <summary>
    /// Only a boxed true gets the accent; null or false give Transparent, which still keeps the
    /// element's space.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is not true
            ? System.Windows.Media.Brushes.Transparent
            : Blue;

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}

/// <summary>Frozen-brush helper shared by the converters.</summary>
internal static class Common
{
    /// <summary>
    /// Freezing makes the brush immutable, so one instance can be shared by every binding and
    /// across threads.
    /// </summary>
    public static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Readiness tag for an aircraft: "ready", "empty", or an empty string
/// otherwise.
/// </summary>
public sealed class AircraftReadinessTag : IMultiValueConverter
{
    /// <summary>
    /// Only the first bound value is read; a missing or non-Aircraft value gives an empty tag.
    /// </summary>
    public object Convert(object[] values, Type t, object p, CultureInfo c)
    {
        if (values.Length < 1 ||
            values[0] is not DorroRen.Models.Aircraft ac)
            return "";
        // Readiness values other than Ready and Empty also map to an empty tag.
        return App.State.ReadinessFor(ac) switch
        {
            DorroRen.Models.AircraftReadiness.Ready => "ready",
            DorroRen.Models.AircraftReadiness.Empty => "empty",
            _ => "",
        };
    }

    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}

public sealed class CycleStateColor : IValueConverter
{
    // The cycle tile colour for each CycleTileState.

    private static readonly System.Windows.Media.Brush Green =
        Common.Frozen(34, 197, 94);
    private static readonly System.Windows.Media.Brush Amber =
        Common.Frozen(245, 158, 11);
    private static readonly System.Windows.Media.Brush Dim =
        Common.Frozen(184, 190, 201);
    private static readonly System.Windows.Media.Brush Blue =
        Common.Frozen(37, 99, 235);   // Downloading, and Available with parameter "accent"

    /// <summary>
    /// Available with parameter "accent" gives Blue and without it Green; Preparing and
    /// CheckingStatus both give Amber; non-state values and unlisted states give Dim.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is not DorroRen.ViewModels.CycleTileState s)
            return Dim;
        return s switch
        {
            // parameter "accent" turns an available cycle blue; without it
            // it stays green
            DorroRen.ViewModels.CycleTileState.Available =>
                p as string == "accent" ? Blue : Green,
            DorroRen.ViewModels.CycleTileState.DownloadedToComputer => Green,
            // checking a cycle's status and one in a prepare share the same
            // amber "in progress" colour
            DorroRen.ViewModels.CycleTileState.Preparing => Amber,
            DorroRen.ViewModels.CycleTileState.Downloading => Blue,
            DorroRen.ViewModels.CycleTileState.CheckingStatus => Amber,
            _ => Dim,
        };
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}

public sealed class CycleStateGlyph : IValueConverter
{
    /// <summary>
    /// Casts the code to one UTF-16 char, which only works for code points up to 0xFFFF, as all the
    /// codes used here are.
    /// </summary>
    private static string G(int code) =>
        ((char)code).ToString();

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Preparing and CheckingStatus share a glyph, and non-state values get the same glyph as
        // unlisted states.
        if (value is not DorroRen.ViewModels.CycleTileState s)
            return G(0xE946);
        return s switch
        {
            DorroRen.ViewModels.CycleTileState.Available => G(0xE930),
            DorroRen.ViewModels.CycleTileState.DownloadedToComputer =>
                G(0xEC61),
            DorroRen.ViewModels.CycleTileState.Preparing => G(0xE917),
            DorroRen.ViewModels.CycleTileState.Downloading => G(0xE896),
            DorroRen.ViewModels.CycleTileState.CheckingStatus => G(0xE917),
            _ => G(0xE946),
        };
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}

public sealed class ReadinessColor : IValueConverter
{
    // Green when ready, red when wrong format, short of space or failed to
    // load, amber when permission is needed, blue while loading. Everything
    // else is the muted disabled colour.

    private static readonly System.Windows.Media.Brush Green =
        Common.Frozen(34, 197, 94);
    private static readonly System.Windows.Media.Brush Red =
        Common.Frozen(239, 68, 68);
    private static readonly System.Windows.Media.Brush Amber =
        Common.Frozen(245, 158, 11);
    private static readonly System.Windows.Media.Brush Blue =
        Common.Frozen(96, 165, 250);
    private static readonly System.Windows.Media.Brush Dim =
        Common.Frozen(184, 190, 201);

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Exact, case-sensitive match on the status text, so "ready", any other wording or a null
        // value falls through to Dim.
        return (value as string) switch
        {
            "Complete" or "Ready" => Green,
            "Wrong format" or "Needs space" or "Load failed" => Red,
            "Needs permission" => Amber,
            "Loading" => Blue,
            _ => Dim,
        };
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}

public sealed class LogLevelColor : IValueConverter
{
    private static readonly System.Windows.Media.Brush Dim =
        Common.Frozen(184, 190, 201);
    private static readonly System.Windows.Media.Brush Warn =
        Common.Frozen(245, 158, 11);
    private static readonly System.Windows.Media.Brush Error =
        Common.Frozen(239, 68, 68);
    private static readonly System.Windows.Media.Brush Ok =
        Common.Frozen(34, 197, 94);

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Non-LogLevel values and any level other than Warn, Error and Ok are drawn Dim.
        if (value is not DorroRen.Services.LogLevel level)
            return Dim;
        return level switch
        {
            DorroRen.Services.LogLevel.Warn => Warn,
            DorroRen.Services.LogLevel.Error => Error,
            DorroRen.Services.LogLevel.Ok => Ok,
            _ => Dim,
        };
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}
