/*
 * Runs a scripted race-control session on the shared workspace context. Start seeds an 18-car
 * snapshot and starts a one-second timer. Each tick passes the stopwatch's elapsed seconds to
 * Advance, which adds scripted incidents on a schedule. Add puts incidents at the top of the
 * incident list. Act applies desk actions to those incidents, checking the workflow and decision
 * policies, then writes an audit entry and notifies the context. Start calls Stop first, so a
 * restart always begins with no incidents, no selection and a reset clock.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace DalraTor;

public sealed class RaceOperationsDemo : IDisposable
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// _next counts scripted incidents already emitted, and _nextAt is the elapsed-second mark at
    /// which Advance may emit the next one.
    /// </summary>
    private int _next;
    private double _nextAt;
    public bool Active { get; private set; }
    public RaceControlWorkspaceContext Context { get; } = new(new ObservableCollection<IncidentItem>(), new ObservableCollection<DriverNote>());
    public IReadOnlyList<StewardOption> Stewards { get; } =
    [
        new() { Name = "Du", Role = "Reko-Leiter" },
        new() { Name = "Jonas", Role = "Rennkommission" },
        new() { Name = "Felix", Role = "Rennkommission" }
    ];

    /// <summary>
    /// Checked, the desk follows the live selection instead of the example's.
    /// </summary>
    public ToggleButton ShowLiveButton { get; } = new() { Content = "Live zeigen" };

    public RaceOperationsDemo()
    {
        // Ticks pass real stopwatch time instead of counting ticks, so a delayed tick does not
        // shift the incident schedule.
        _timer.Tick += (_, _) => Advance(_clock.Elapsed.TotalSeconds);
    }

    public void Start(bool runTimer = true)
    {
        // Clears the previous run's incidents and selections before the new snapshot is loaded.
        Stop();
        Active = true;
        _next = 0;
        _nextAt = 4;
        string[] names = ["Alex Weber", "Lea Becker", "Sam Fischer", "Chris Wagner", "Robin Klein", "Jamie Wolf"];
        // Example for i = 7: number "19", driver names[1] "Lea Becker", class LMP2 (7 / 6 = 1),
        // class position 2, lap 75 - 7 = 68. Indices 12 and 13 get fixed drivers instead of the
        // name cycle.
        var cars = Enumerable.Range(0, 18).Select(i => new RaceCarItem
        {
            CarIdx = i,
            Number = (12 + i).ToString(),
            Driver = (i == 12 ? "Nico" : i == 13 ? "Timo" : names[i % 6]),
            CarClass = new[] { "GTP", "LMP2", "GT3" }[i / 6],
            Position = i + 1,
            ClassPosition = (i % 6) + 1,
            Lap = 75 - ((i / 6) * 7)
        }).ToArray();
        // The snapshot's SessionKey "reko-demo" is the same key Add stamps on every incident.
        Context.UpdateSnapshot(new RaceControlSnapshot(true, "Daytona", "daytona", 12, 0, 7200, 36000, 100, "Racing", "Green", true, "NotPacing", cars) { SessionKey = "reko-demo" });
        Context.SelectedCar = cars[0];
        _clock.Restart();
        // With runTimer false, nothing calls Advance automatically, so a caller can drive it with
        // chosen elapsed values.
        if (runTimer) _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        _clock.Reset();
        Active = false;
        Context.SelectedIncident = null;
        Context.SelectedCar = null;
        Context.Incidents.Clear();
    }

    public void Advance(double elapsed)
    {
        // Ignores the call while inactive, for NaN or infinite time, before the next due mark, or
        // once 24 incidents have been emitted.
        if (!Active || !double.IsFinite(elapsed) || elapsed < _nextAt || _next >= 24) return;
        string[] events = ["Off Track", "Boxeneinfahrt", "Kontaktverdacht", "Boxenausfahrt", "Langsames / stehendes Fahrzeug"];
        int[] carOrder = [3, 9, 12, 9, 13];
        // The event and car lists cycle independently. For example, _next = 2 gives car 12 with
        // "Kontaktverdacht", and _next = 5 gives car 3 with "Off Track". First throws if no car
        // has that index.
        var car = Context.Cars.First(c => c.CarIdx == carOrder[_next % carOrder.Length]);
        Add(car, events[_next % events.Length], 7200 + elapsed);
        _next++;
        // The next incident is due 8 s after the time passed in, not 8 s after the previous mark.
        // A call at 4.6 s therefore makes the next one due at 12.6 s.
        _nextAt = elapsed + 8;
    }

    public IncidentItem Add(RaceCarItem? car = null, string type = "Manuelle Prüfung", double time = 7200)
    {
        if (!Active) throw new InvalidOperationException("Demo ist nicht aktiv.");
        // Without a car argument, the incident goes to the selected car, or else to the first car.
        car ??= Context.SelectedCar ?? Context.Cars.First();
        var item = new IncidentItem
        {
            Id = "DEMO-" + Guid.NewGuid().ToString("N")[..8],
            Source = "Demo",
            Type = type,
            CarIdx = car.CarIdx,
            Cars = car.Number,
            CarNumber = car.Number,
            DriverName = car.Driver,
            Lap = car.Lap.ToString(),
            SessionKey = "reko-demo",
            SessionTimeSeconds = time,
            ReplayTimeSeconds = Math.Max(0, time - 4),
            Participants = [new() { CarIdx = car.CarIdx, CarNumber = car.Number, DriverName = car.Driver }],
            AuditTrail = [new() { Actor = "Demo", Action = "ERKANNT", Details = type }]
        };
        // Inserting at index 0 keeps the newest incident first.
        Context.Incidents.Insert(0, item);
        return item;
    }

    public DecisionConsensus Consensus(IncidentItem item)
        => DecisionConsensusPolicy.Calculate(item.Votes.Select(v => new DecisionVoteInput(v.Steward, v.Decision, v.Time)), 1);

    public string Act(IncidentItem item, string action, string value = "", string note = "")
    {
        // Also rejects incidents from an earlier run, because Stop clears the list.
        if (!Active || !Context.Incidents.Contains(item)) throw new InvalidOperationException("Der Vorgang gehört nicht zur aktuellen Demo.");
        // Only the review-editing actions are gated by CanEditReview. Replay, finalize, penalty
        // and confirm have their own checks or none.
        if ((action is "claim" or "release" or "assign" or "note" or "participant" or "vote") && !IncidentWorkflowPolicy.CanEditReview(item))
            throw new InvalidOperationException("Vorfall abgeschlossen.");
        switch (action)
        {
            case "replay": return "Demo-Replay · 4 s Vorlauf simuliert";
            case "claim": item.AssignedTo = "Du"; item.Status = "ZUGEWIESEN"; break;
            case "release": item.AssignedTo = "Nicht zugewiesen"; item.Status = "NEU"; break;
            // For assign, the new status comes from the note argument.
            case "assign": item.AssignedTo = value; item.Status = note; break;
            case "note":
                if (string.IsNullOrWhiteSpace(note)) throw new InvalidOperationException("Notiz eingeben.");
                item.InvestigationNotes.Add(new() { Author = "Du", Text = note }); break;
            case "participant":
                var car = Context.SelectedCar;
                // Adds the selected car only if it is not already a participant. With no selection
                // the item is unchanged, but the action is still audited.
                if (car is not null && item.Participants.All(p => p.CarIdx != car.CarIdx))
                    item.Participants.Add(new() { CarIdx = car.CarIdx, CarNumber = car.Number, DriverName = car.Driver });
                break;
            case "vote":
                if (!DecisionConsensusPolicy.IsAllowedDecision(value)) throw new InvalidOperationException("Entscheidung auswählen.");
                // Removing the earlier vote by "Du" first keeps at most one vote per steward.
                item.Votes.RemoveAll(v => v.Steward == "Du"); item.Votes.Add(new() { Steward = "Du", Decision = value, Note = note });
                item.Decision = value; item.Notes = note; item.Status = "ABSTIMMUNG"; break;
            case "finalize":
                if (!IncidentWorkflowPolicy.CanFinalize(item)) throw new InvalidOperationException("Vorfall abgeschlossen.");
                // Assess weighs the current consensus against the chosen decision and note. A
                // refusal surfaces its reason as the exception message.
                var assessment = DecisionFinalizationPolicy.Assess(Consensus(item), value, note);
                if (!assessment.Allowed) throw new InvalidOperationException(assessment.Reason);
                item.Decision = value; item.Notes = note; item.FinalizedBy = "Du";
                // All vote counts are fixed at one, matching the single steward used in Consensus.
                item.FinalDecision = new FinalDecisionRecord
                {
                    Decision = value,
                    FinalizedBy = "Du",
                    EligibleStewards = 1,
                    VotesCast = 1,
                    RequiredVotes = 1,
                    LeadingVotes = 1,
                    LeadingDecision = value,
                    MajorityMatched = true,
                    Justification = note
                };
                // "Keine weitere Maßnahme" closes the incident; any other decision marks it
                // decided.
                item.Status = value == "Keine weitere Maßnahme" ? "GESCHLOSSEN" : "ENTSCHIEDEN"; break;
            case "penalty":
                // A penalty needs a finalized decision that is not "no further action", and can be
                // simulated only once.
                if (string.IsNullOrEmpty(item.FinalizedBy) || item.PenaltyApplied || item.Decision == "Keine weitere Maßnahme") throw new InvalidOperationException("Keine versandbereite Strafe.");
                item.PenaltyApplied = true; item.PenaltyStatus = "SIMULIERT · Bestätigung ausstehend"; break;
            case "confirm":
                if (!item.PenaltyApplied) throw new InvalidOperationException("Zuerst Strafversand simulieren.");
                item.PenaltyConfirmedBy = "Du"; item.PenaltyConfirmedAt = DateTime.Now; item.PenaltyStatus = "SIMULIERT · Bestätigt"; break;
            default: throw new InvalidOperationException("In der Demo nicht verfügbar.");
        }
        // Replay returns early, so it is the only successful action that skips both the audit
        // entry and the change notification.
        item.AuditTrail.Add(new() { Actor = "Du", Action = action.ToUpperInvariant(), Details = value });
        Context.NotifyIncidentDetailsChanged(item);
        return action == "penalty" ? "Strafversand simuliert – kein iRacing-Befehl." : "";
    }

    /// <summary>Selects the example incident the desk shows, or clears the selection.</summary>
    public void ShowSyntheticSelection(IncidentItem? incident) => Context.SelectedIncident = incident;

    /// <summary>While the example runs, its selection follows the driver chosen live.</summary>
    public void ChangeSelectedDriver(string? driver)
    {
        // Picks the first car whose driver matches exactly. Unknown or null names leave the
        // selection unchanged.
        if (Active && driver is not null && Context.Cars.FirstOrDefault(car => car.Driver == driver) is { } car)
            Context.SelectedCar = car;
    }

    /// <summary>
    /// Disposing stops the timer and clears the context, just as Stop does.
    /// </summary>
    public void Dispose() => Stop();
}
