/*
 * Keeps the user's settings in one JSON file. Load reads the file once, and each property forwards
 * to the in-memory Data object. Every setter writes the whole object straight back through Save,
 * so a change lasts as soon as it is made. Read and write failures are logged and never thrown,
 * which leaves the app running on defaults or unsaved values.
 */
using System.IO;
using System.Text.Json;
using DorroRen.Models;

namespace DorroRen.Services;

/// <summary>
/// The persisted user settings (AppPaths.SettingsFile). Assigning a property saves the file, so a
/// list is assigned back after it is changed.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The serialized shape: its property names are the JSON keys, and each initializer is the
    /// value a missing key or a fresh file gets.
    /// </summary>
    public sealed class Data
    {
        /// <summary>Where the chart server lives; point it at the stand-in with the settings file.</summary>
        public string ServerUrl { get; set; } = "https://api.briririo.com/";
        public string ActivationCode { get; set; } = "";
        public List<string> SelectedRegions { get; set; } = new();
        /// <summary>
        /// By default every product group is selected, stored as its wire string: vfr_charts,
        /// ifr_enroute and approach_plates.
        /// </summary>
        public List<string> SelectedProducts { get; set; } = ProductGroupInfo.All.Select(ProductGroupInfo.Raw).ToList();
        public List<string> ManualAccountCodes { get; set; } = new();
        public string ChartDataPath { get; set; } = "";
        public AutomationMode Mode { get; set; } = AutomationMode.Automatic;
        /// <summary>
        /// Tells a mode the user picked apart from the default Automatic value.
        /// </summary>
        public bool HasUserSetMode { get; set; }
        public bool DidEvaluateFirstRunMode { get; set; }
        public bool ModePendingRollover { get; set; }
        public string? PinnedCycleId { get; set; }
        public bool NotifyCycleReadyDesktop { get; set; } = true;
        public bool NotifyCycleReadyEmail { get; set; }
        public bool NotifyUpToDateDesktop { get; set; } = true;
        public bool NotifyUpToDateEmail { get; set; }
        public string? NotifiedReadyCycleId { get; set; }
        public string? NotifiedUpToDateSignature { get; set; }
        public bool FleetEnabled { get; set; }
        public List<Aircraft> Roster { get; set; } = new();
    }

    private readonly string _path;
    private readonly Data _d;
    /// <summary>
    /// Guards only the file write, so two saves from different threads don't interleave their
    /// output.
    /// </summary>
    private readonly object _lock = new();

    private AppSettings(string path, Data d) { _path = path; _d = d; }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and also falls through to
            // the defaults.
            if (File.Exists(path) && JsonSerializer.Deserialize<Data>(File.ReadAllText(path)) is { } d)
                return new AppSettings(path, d);
        }
        catch (Exception ex) { AppLogger.Shared.Warn("Failed to read settings: " + ex.Message); }
        // A fresh Data is not saved here; the file is first written when some setter runs.
        return new AppSettings(path, new Data());
    }

    public void Save()
    {
        lock (_lock)
        {
            // The whole object is rewritten each time, indented for hand editing; a failed write
            // leaves the old file and keeps the new values in memory only.
            try { File.WriteAllText(_path, JsonSerializer.Serialize(_d, new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { AppLogger.Shared.Warn("Failed to save settings: " + ex.Message); }
        }
    }

    /// <summary>
    /// No setter: the app never changes the server address, which can only be edited in the file.
    /// </summary>
    public string ServerUrl => _d.ServerUrl;
    public string ActivationCode { get => _d.ActivationCode; set { _d.ActivationCode = value; Save(); } }
    public List<string> SelectedRegions { get => _d.SelectedRegions; set { _d.SelectedRegions = value; Save(); } }
    public List<string> SelectedProducts { get => _d.SelectedProducts; set { _d.SelectedProducts = value; Save(); } }
    public List<string> ManualAccountCodes { get => _d.ManualAccountCodes; set { _d.ManualAccountCodes = value; Save(); } }
    public string ChartDataPath { get => _d.ChartDataPath; set { _d.ChartDataPath = value; Save(); } }
    public AutomationMode Mode { get => _d.Mode; set { _d.Mode = value; Save(); } }
    public bool HasUserSetMode { get => _d.HasUserSetMode; set { _d.HasUserSetMode = value; Save(); } }
    public bool DidEvaluateFirstRunMode { get => _d.DidEvaluateFirstRunMode; set { _d.DidEvaluateFirstRunMode = value; Save(); } }
    public bool ModePendingRollover { get => _d.ModePendingRollover; set { _d.ModePendingRollover = value; Save(); } }
    public string? PinnedCycleId { get => _d.PinnedCycleId; set { _d.PinnedCycleId = value; Save(); } }
    public bool NotifyCycleReadyDesktop { get => _d.NotifyCycleReadyDesktop; set { _d.NotifyCycleReadyDesktop = value; Save(); } }
    public bool NotifyCycleReadyEmail { get => _d.NotifyCycleReadyEmail; set { _d.NotifyCycleReadyEmail = value; Save(); } }
    public bool NotifyUpToDateDesktop { get => _d.NotifyUpToDateDesktop; set { _d.NotifyUpToDateDesktop = value; Save(); } }
    public bool NotifyUpToDateEmail { get => _d.NotifyUpToDateEmail; set { _d.NotifyUpToDateEmail = value; Save(); } }
    public string? NotifiedReadyCycleId { get => _d.NotifiedReadyCycleId; set { _d.NotifiedReadyCycleId = value; Save(); } }
    public string? NotifiedUpToDateSignature { get => _d.NotifiedUpToDateSignature; set { _d.NotifiedUpToDateSignature = value; Save(); } }
    public bool FleetEnabled { get => _d.FleetEnabled; set { _d.FleetEnabled = value; Save(); } }
    /// <summary>
    /// Roster holds the aircraft list when fleet mode is on, and like the other lists it is saved
    /// only when assigned.
    /// </summary>
    public List<Aircraft> Roster { get => _d.Roster; set { _d.Roster = value; Save(); } }
}
