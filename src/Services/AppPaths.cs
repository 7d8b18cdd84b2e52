using System.IO;

namespace DorroRen.Services;

public static class AppPaths
{
    // Settings and logs live under this root; the chart cache lives under ChartDataRoot.
    public static string Root
    {
        get
        {
            // Creating the folder on every read means callers can write under Root without
            // checking it exists.
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroRen");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    private static Func<string>? _chartDataRootProvider;

    /// <summary>Sets the provider for the chart data root. Without one, the data stays under Root.</summary>
    public static void UseChartDataRootProvider(Func<string>? provider)
    {
        _chartDataRootProvider = provider;
    }

    /// <summary>Managed Downloads + Cache root. Falls back to Root when no provider or the folder can't be created.</summary>
    public static string ChartDataRoot
    {
        get
        {
            // The provider runs on every access, so a changed setting takes effect at once.
            var custom = _chartDataRootProvider?.Invoke();
            if (!string.IsNullOrWhiteSpace(custom))
            {
                try
                {
                    Directory.CreateDirectory(custom);
                    return custom;
                }
                catch
                {
                    // If the custom folder cannot be created, data goes to the default root
                    // instead of throwing.
                    return Root;
                }
            }

            return Root;
        }
    }

    /// <summary>True when a provided chart data root cannot be created. False when there is no provider.</summary>
    public static bool ChartDataRootUnavailable
    {
        get
        {
            // Repeats the same creation attempt as ChartDataRoot, so both give the same answer for
            // the same provider value.
            var custom = _chartDataRootProvider?.Invoke();
            if (string.IsNullOrWhiteSpace(custom)) return false;
            try
            {
                Directory.CreateDirectory(custom);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>Parsed AFS cache — pilots never touch this.</summary>
    public static string Downloads => Ensure(Path.Combine(ChartDataRoot, "downloads"));
    public static string Cache => Ensure(Path.Combine(ChartDataRoot, "cache"));
    public static string Logs => Ensure(Path.Combine(Root, "logs"));
    /// <summary>
    /// Not passed through Ensure; its folder exists because reading Cache creates it.
    /// </summary>
    public static string SessionCacheFile => Path.Combine(Cache, "last_response.json");

    /// <summary>A snapshot per fleet code under Cache/fleet-sessions/&lt;CODE&gt;.json.</summary>
    public static string FleetSessionsDir => Ensure(Path.Combine(Cache, "fleet-sessions"));

    /// <summary>Per-card ledger folder under Cache/sticks.</summary>
    public static string StickLedgersDir => Ensure(Path.Combine(Cache, "sticks"));
    /// <summary>
    /// An empty code maps to "unknown.json", so every code-less session shares that one file.
    /// </summary>
    public static string FleetSessionCacheFile(string normalizedCode) => Path.Combine(FleetSessionsDir, (string.IsNullOrEmpty(normalizedCode) ? "unknown" : normalizedCode) + ".json");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string LogFile => Path.Combine(Logs, "dorroren.log");

    public static string CycleCacheDir(string cycleId) => Ensure(Path.Combine(Downloads, cycleId));
    /// <summary>
    /// Cards with no volume serial all share "unknown.json".
    /// </summary>
    public static string StickValidationFile(string volumeSerial) => Path.Combine(StickLedgersDir, (string.IsNullOrEmpty(volumeSerial) ? "unknown" : volumeSerial) + ".json");
    public static string StickAfsVectorNameFile(string volumeSerial) => Path.Combine(StickLedgersDir, (string.IsNullOrEmpty(volumeSerial) ? "unknown" : volumeSerial) + ".afsvector.txt");

    private static string Ensure(string p)
    {
        Directory.CreateDirectory(p);
        return p;
    }
}
