using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DorroRen.Models;

namespace DorroRen.Services;

/// <summary>
/// Fleet mode: the aircraft roster (kept in the settings), each code's session (cached per code),
/// and which stick belongs to which aircraft (a marker file on the stick).
/// </summary>
public sealed class FleetState : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    private readonly ServerApi _api;
    private readonly Func<string, string> _sessionFile;
    private readonly Func<IEnumerable<USBStick>> _sticks;
    private readonly Dictionary<Guid, AircraftVerification> _state = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public FleetState(AppSettings settings, ServerApi api, Func<IEnumerable<USBStick>> sticks, Func<string, string>? sessionFile = null)
    {
        _settings = settings;
        _api = api;
        _sticks = sticks;
        _sessionFile = sessionFile ?? AppPaths.FleetSessionCacheFile;
        foreach (var code in Roster.SelectMany(a => a.ActivationCodes).Select(Aircraft.NormalizeCode).Distinct())
            try
            {
                var path = _sessionFile(code);
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (CustomerSession.Parse(doc.RootElement) is { } s) Sessions[code] = s;
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        if (Sessions.Count > 0) Entitle();
    }

    public bool Enabled
    {
        get => _settings.FleetEnabled;
        set { _settings.FleetEnabled = value; Raise(); }
    }

    /// <summary>A new list each time, so a bound view sees the change.</summary>
    public IEnumerable<Aircraft> Roster => _settings.Roster.ToList();

    /// <summary>Growing adds blank rows; shrinking drops the last rows.</summary>
    public int AircraftCount
    {
        get => _settings.Roster.Count;
        set
        {
            var roster = _settings.Roster;
            while (roster.Count < value) roster.Add(new Aircraft());
            foreach (var lost in roster.Skip(Math.Max(0, value)).ToList()) Unassign(lost, roster);
            _settings.Roster = roster;
            NotifyRosterChanged();
        }
    }

    /// <summary>Sessions by normalized activation code.</summary>
    public Dictionary<string, CustomerSession> Sessions { get; } = new();

    /// <summary>The rows with anything in them that a smaller count would drop.</summary>
    public List<Aircraft> RowsLostByShrinking(int newCount) =>
        _settings.Roster.Skip(Math.Max(0, newCount)).Where(a => a.TailNumber.Length > 0 || a.ActivationCodes.Count > 0).ToList();

    public void RemoveAircraft(Guid aircraftId)
    {
        var roster = _settings.Roster;
        if (roster.FirstOrDefault(a => a.Id == aircraftId) is not { } plane) return;
        Unassign(plane, roster);
        _settings.Roster = roster;
        NotifyRosterChanged();
    }

    private void Unassign(Aircraft plane, List<Aircraft> roster)
    {
        foreach (var stick in _sticks())
            if (AssignedAircraft(stick.VolumeRoot, roster)?.Id == plane.Id) AssignMarker(stick.VolumeRoot, null, roster);
        roster.Remove(plane);
        _state.Remove(plane.Id);
    }

    /// <summary>Tails are stored normalized, since the stick marker file is named after them.</summary>
    public void NotifyRosterChanged()
    {
        foreach (var a in _settings.Roster) a.TailNumber = Aircraft.NormalizeTail(a.TailNumber);
        _settings.Roster = _settings.Roster;
        Raise(nameof(Roster));
        Raise(nameof(AircraftCount));
    }

    /// <summary>The (country, activation code) pairs an aircraft loads, one pass each.</summary>
    public IEnumerable<(string? CountryCode, string DomainCode)> CountryCodes(Aircraft a) =>
        a.ActivationCodes.Select(Aircraft.NormalizeCode).Where(c => c.Length > 0).Distinct()
            .Select(c => (Sessions.TryGetValue(c, out var s) ? s.Country : null, c));

    /// <summary>A filled-in aircraft whose every code is verified, with a session at hand.</summary>
    public bool CanLoad(Aircraft a) => a.IsFilledIn && VerificationFor(a) == AircraftVerification.Verified;

    public AircraftVerification VerificationFor(Aircraft a)
    {
        if (_state.TryGetValue(a.Id, out var state)) return state;
        var codes = a.ActivationCodes.Select(Aircraft.NormalizeCode).ToList();
        return codes.Count > 0 && codes.All(c => a.VerifiedCodes.Contains(c) && Sessions.ContainsKey(c))
            ? AircraftVerification.Verified : AircraftVerification.NotVerified;
    }

    public async Task VerifyAllAsync()
    {
        foreach (var plane in _settings.Roster.Where(a => a.ActivationCodes.Count > 0).ToList())
        {
            _state[plane.Id] = AircraftVerification.Verifying;
            Raise(nameof(Roster));
            var failed = false;
            foreach (var code in plane.ActivationCodes.Select(Aircraft.NormalizeCode).Distinct().ToList())
            {
                if (!await FetchAsync(code)) { failed = true; plane.VerifiedCodes.Remove(code); }
                else if (!plane.VerifiedCodes.Contains(code)) plane.VerifiedCodes.Add(code);
            }
            _state.Remove(plane.Id);
            // Two codes of one market would overwrite each other's charts on the stick.
            var countries = CountryCodes(plane).Select(p => p.CountryCode ?? "").ToList();
            if (failed) _state[plane.Id] = AircraftVerification.Failed;
            else if (countries.Distinct(StringComparer.OrdinalIgnoreCase).Count() < countries.Count) _state[plane.Id] = AircraftVerification.Mismatch;
        }
        NotifyRosterChanged();
    }

    /// <summary>Fetches again each session whose signed URLs have expired; a failure keeps the old one.</summary>
    public async Task RefreshStaleSessionsAsync()
    {
        foreach (var code in Sessions.Where(kv => !kv.Value.AreURLsValid).Select(kv => kv.Key).ToList())
            await FetchAsync(code);
    }

    private async Task<bool> FetchAsync(string code)
    {
        try
        {
            var session = await _api.GetCustomerAsync(code, null);
            Sessions[code] = session;
            try { File.WriteAllText(_sessionFile(code), session.ToJson()); }
            catch (IOException ex) { AppLogger.Shared.Warn("Failed to cache fleet session: " + ex.Message); }
            Entitle();
            return true;
        }
        catch (ServerApiException) { return false; }
    }

    /// <summary>
    /// Each aircraft loads the regions its sessions entitle (every region where a session lists none)
    /// and the product groups their SKUs offer; kept with the roster.
    /// </summary>
    private void Entitle()
    {
        foreach (var plane in _settings.Roster)
        {
            var sessions = plane.ActivationCodes.Select(Aircraft.NormalizeCode).Distinct()
                .Where(Sessions.ContainsKey).Select(c => Sessions[c]).ToList();
            plane.Regions = sessions.SelectMany(s => s.ValidRegions.Count > 0 ? s.ValidRegions : RegionInfo.All.Select(r => r.Slug))
                .Distinct().ToList();
            plane.Products = sessions.SelectMany(s => ProductGroupInfo.AvailableFor(s.Sku)).Distinct().Select(ProductGroupInfo.Raw).ToList();
        }
        _settings.Roster = _settings.Roster;
    }

    /// <summary>The roster aircraft whose marker file is on the volume.</summary>
    public static Aircraft? AssignedAircraft(string volumeRoot, IEnumerable<Aircraft> roster) =>
        roster.FirstOrDefault(a => a.TailNumber.Length > 0 && File.Exists(Path.Combine(volumeRoot, a.MarkerFileName)));

    /// <summary>Puts the aircraft's marker file on the volume, removing any other's; null only removes.</summary>
    public static void AssignMarker(string volumeRoot, Aircraft? plane, IEnumerable<Aircraft> roster)
    {
        foreach (var other in roster.Where(a => a.TailNumber.Length > 0 && a != plane))
            File.Delete(Path.Combine(volumeRoot, other.MarkerFileName));
        if (plane is not null) File.WriteAllText(Path.Combine(volumeRoot, plane.MarkerFileName), plane.Id.ToString());
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
