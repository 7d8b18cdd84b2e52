using System;
using System.Globalization;
using DorroRen.Models;

namespace DorroRen.Services;

/// <summary>
/// Human-facing text for files: sizes, rates, durations and display names.
/// </summary>
public static class FileNameFormatter
{
    /// <summary>1.6 GB / 47 MB / 612 KB. (Mb flow rates use bits-per-second.)</summary>
    public static string FormatBytes(long bytes)
    {
        // Decimal units: 1 600 000 000 gives "1.6 GB". Values under 1 000 000 fall through to KB,
        // so 400 bytes shows "0 KB".
        if (bytes >= 1_000_000_000L) return $"{bytes / 1e9:0.0} GB";
        if (bytes >= 1_000_000L) return $"{bytes / 1e6:0} MB";
        return $"{bytes / 1e3:0} KB";
    }

    /// <summary>47.0 MB/s / 612 KB/s (bytes-per-second internally).</summary>
    public static string FormatSpeed(double bytesPerSec)
    {
        // 47 000 000 gives "47.0 MB/s". Below 1e6 it shows whole KB.
        if (bytesPerSec >= 1e6) return $"{bytesPerSec / 1e6:0.0} MB/s";
        return $"{bytesPerSec / 1e3:0} KB/s";
    }

    /// <summary>0 → "0s"; 45 → "45s"; 135 → "2m 15s".</summary>
    public static string FormatDuration(double seconds)
    {
        // Rounding first: 59.6 becomes 60, which gives "1m 0s" rather than "60s".
        int s = (int)Math.Round(seconds);
        int m = s / 60, r = s % 60;
        return m > 0 ? $"{m}m {r}s" : $"{r}s";
    }

    /// <summary>
    /// Line-2 per-item network rate: megabits per second with ONE decimal and a literal
    /// SI megabit (1 Mb = 1 000 000 bit; lowercase b exactly — never MiB/mib, and never
    /// divide by 1 048 576 — the link rate is bits-based). NO space before "Mb/s" is not
    /// applied; the unit follows one space. A zero/unknown flow shows the em-dash
    /// placeholder (never "0.0 Mb/s" or a 0-division).
    /// </summary>
    public static string FormatMegabits(double bytesPerSec)
    {
        if (bytesPerSec <= 0) return "—";
        // Bytes are multiplied by 8: 5 000 000 B/s gives "40.0 Mb/s".
        return $"{bytesPerSec * 8 / 1e6:0.0} Mb/s";
    }

    /// <summary>Remaining-time phrasing for the bottom readout ("8 hr 27 min", "27 min",
    /// or "less than a minute"). No value → em-dash (never 0 or infinity). Minute-grain.</summary>
    public static string FormatMinutesRemaining(double? seconds)
    {
        if (seconds is null or <= 0) return "—";
        double s = seconds.Value;
        // This check comes before rounding, so 59.9 reads "less than a minute" and never "1 min".
        if (s < 60) return "less than a minute";
        return FormatHoursAndMinutes(s);
    }

    private static string FormatHoursAndMinutes(double seconds)
    {
        // Rounding to whole minutes: 30 390 s gives 507 min, which reads "8 hr 27 min". 89 s
        // rounds to "1 min".
        int m = (int)Math.Round(seconds / 60.0, MidpointRounding.AwayFromZero);
        int h = m / 60, r = m % 60;
        return h > 0 ? $"{h} hr {r} min" : $"{r} min";
    }

    /// <summary>Stick-out crumb ETA ("~2 min left"); blank when indeterminate.</summary>
    public static string FormatStickEta(double? seconds)
    {
        if (seconds is null or <= 0) return "";
        double s = seconds.Value;
        // 59.6 rounds to "~60 sec left" because the check uses the unrounded value.
        if (s < 60) return $"~{(int)Math.Round(s)} sec left";
        return $"~{FormatHoursAndMinutes(s)} left";
    }

    /// <summary>Thousands separator for the sticky counter ("1,847").</summary>
    public static string ThousandsSeparated(int n) => n.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Display name "{ChartType name} · {region label}", the chart type name alone when
    /// there is no region, or "Auth Key" for the key file. The middle dot is U+00B7 with
    /// ONE space either side.
    /// </summary>
    public static string DisplayName(ChartFile f)
    {
        // The key file is matched first, so its region is never shown.
        if (f.ChartType == ChartType.KeyFile) return "Auth Key";
        if (string.IsNullOrEmpty(f.Region)) return ChartTypeInfo.DisplayName(f.ChartType);
        return ChartTypeInfo.DisplayName(f.ChartType) + " · " + RegionInfo.DisplayFor(f.Region);
    }

    /// <summary>
    /// Middle-ellipsis for a single filename line: strings longer than
    /// <paramref name="max"/> chars keep a head and a tail of (max−1)/2 chars each,
    /// joined by "…".
    /// </summary>
    public static string MiddleTruncate(string s, int max = 42)
    {
        if (s.Length <= max) return s;
        // With the default 42, side is 20, so the result is 20 + 1 + 20 = 41 chars. An even max
        // yields max−1 chars.
        int side = (max - 1) / 2;
        return s[..side] + "…" + s[^side..];
    }
}
