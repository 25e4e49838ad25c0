using System.Collections.ObjectModel;

namespace DalraTor;

/// <summary>
/// Runs the sequencer actions and auto-steward rules against the live race context while armed.
/// A sequencer action fires once, when the leader reaches its lap (RUNDE) or the session reaches
/// its minute (ZEIT); an auto-steward rule fires when at least Threshold live off-track, contact or
/// tow reports of 70 % confidence or more fall within its window. Only "AUTO:" rules send their
/// command; "VORSCHLAG:" rules only log the suggestion.
/// </summary>
public sealed class RaceAutomationService : IDisposable
{
    private readonly RaceControlWorkspaceContext _context;
    private readonly ObservableCollection<SequencerAction> _sequencer;
    private readonly ObservableCollection<AutoStewardRule> _rules;
    private readonly Func<string, Task<(bool Success, string Message)>> _send;
    private readonly Dictionary<AutoStewardRule, DateTime> _ruleFired = [];
    private bool _sending;

    public RaceAutomationService(RaceControlWorkspaceContext context, ObservableCollection<SequencerAction> sequencer,
        ObservableCollection<AutoStewardRule> rules, Func<string, Task<(bool Success, string Message)>> send)
    {
        _context = context;
        _sequencer = sequencer;
        _rules = rules;
        _send = send;
    }

    /// <summary>Arming is refused while this says no; it is asked again on every tick.</summary>
    public Func<bool> CanArm { get; set; } = () => false;
    public Action? Persist { get; set; }
    public bool IsArmed { get; private set; }
    public event Action? StateChanged;
    public ObservableCollection<string> Activity { get; } = [];

    public void Arm()
    {
        if (IsArmed) return;
        if (!CanArm())
        {
            AddActivity("AUTOMATIK · nicht freigegeben");
            return;
        }
        // Rules armed now only see reports that arrive from here on.
        _ruleFired.Clear();
        foreach (var rule in _rules) _ruleFired[rule] = DateTime.Now;
        IsArmed = true;
        AddActivity("AUTOMATIK · aktiviert");
        StateChanged?.Invoke();
    }

    public void Disarm()
    {
        if (!IsArmed) return;
        IsArmed = false;
        AddActivity("AUTOMATIK · gestoppt");
        StateChanged?.Invoke();
    }

    public void AddActivity(string text)
    {
        Activity.Insert(0, DateTime.Now.ToString("HH:mm:ss") + " · " + text);
        while (Activity.Count > 200) Activity.RemoveAt(Activity.Count - 1);
    }

    /// <summary>Called by the race UI timer on the UI thread.</summary>
    public void Tick()
    {
        if (!IsArmed) return;
        if (!CanArm())
        {
            Disarm();
            return;
        }
        var snapshot = _context.Snapshot;
        if (_sending || snapshot is null || !snapshot.IsConnected) return;
        var leaderLap = snapshot.Cars.Count == 0 ? 0 : snapshot.Cars.Max(car => car.Lap);
        foreach (var action in _sequencer.Where(action => action.Enabled && !action.Executed))
        {
            var reached = action.Trigger == "ZEIT" ? snapshot.SessionTime / 60d >= action.At : leaderLap >= action.At;
            if (!reached) continue;
            action.Executed = true;
            Persist?.Invoke();
            _ = RunAsync("SEQUENCER", action.Command);
            return;
        }
        var now = DateTime.Now;
        foreach (var rule in _rules.Where(rule => rule.Enabled))
        {
            var since = now.AddSeconds(-rule.WindowSeconds);
            if (_ruleFired.TryGetValue(rule, out var last) && last > since) since = last;
            var count = _context.SessionIncidents.Count(incident => incident.Time > since && IsAutomaticReport(incident));
            if (count < rule.Threshold) continue;
            _ruleFired[rule] = now;
            if (rule.Action.StartsWith("AUTO:", StringComparison.Ordinal))
                _ = RunAsync("AUTO-STEWARD · " + rule.Name, rule.Action["AUTO:".Length..].Trim());
            else
                AddActivity("AUTO-STEWARD · " + rule.Name + " · " + rule.Action);
        }
    }

    private static bool IsAutomaticReport(IncidentItem incident)
    {
        if (incident.Source != "iRacing Live" || incident.Confidence < 70) return false;
        var category = IncidentClassifier.Classify(incident.Type);
        return category is IncidentCategory.OffTrack or IncidentCategory.Contact
            || (incident.Type ?? "").Contains("TOW", StringComparison.OrdinalIgnoreCase);
    }

    private async Task RunAsync(string origin, string command)
    {
        _sending = true;
        try
        {
            var result = await _send(command);
            AddActivity($"{origin} · {command} · {(result.Success ? "GESENDET" : "FEHLER")} · {result.Message}");
        }
        catch (Exception ex) { AddActivity($"{origin} · {command} · FEHLER · {ex.Message}"); }
        finally { _sending = false; }
    }

    public void Dispose()
    {
        IsArmed = false;
        StateChanged = null;
    }
}
