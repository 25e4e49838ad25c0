/*
 * Tests the race-control rule policies as plain static calls, with no room or simulator involved.
 * They cover grouping of repeated live incidents, decision consensus and finalisation, mapping
 * penalties to iRacing commands, the guard against sending a penalty twice, command rights by
 * role, and an auto-steward rule that counts live reports independently of the incident list. Live
 * builds live incidents that share one session key, so only type, car, time and track position
 * differ between them.
 */
using DalraTor;
using Xunit;

namespace BridaLor.Tests.Broadcast;

public class RaceControlRulesTests
{
    static IncidentItem Live(string type, int carIdx, double time, double distance) => new()
    {
        Type = type, Source = "iRacing Live", CarIdx = carIdx, SessionKey = "iracing|123|spa|2", SessionNumber = 2,
        SessionTimeSeconds = time, LapDistance = distance
    };

    [Fact]
    public void AnIncidentSeenTwiceIsGroupedNotDuplicated()
    {
        var first = Live("Off Track", 4, 100, 0.500);
        // The same car and type 3 seconds and 0.005 of a lap apart count as one incident, but 10
        // seconds apart they do not.
        Assert.True(IncidentGroupingPolicy.IsDuplicate(first, Live("Off Track", 4, 103, 0.505)));
        Assert.False(IncidentGroupingPolicy.IsDuplicate(first, Live("Off Track", 4, 110, 0.505)));
        // A contact of another car at the same place joins the incident instead of a new one.
        var contact = Live("Kontakt", 9, 101, 0.502);
        Assert.False(IncidentGroupingPolicy.IsDuplicate(first, contact));
        Assert.True(IncidentGroupingPolicy.CanGroup(first, contact));
        first.FinalizedBy = "Leitung";
        // Once the incident has been finalised, nothing more is grouped into it.
        Assert.False(IncidentGroupingPolicy.CanGroup(first, contact));
    }

    [Fact]
    public void ADecisionIsFinalisedByMajorityAndRefusedWithout()
    {
        var now = DateTime.Now;
        var votes = new[]
        {
            new DecisionVoteInput("Anna", "Durchfahrtsstrafe", now),
            new DecisionVoteInput("Ben", "Durchfahrtsstrafe", now),
            new DecisionVoteInput("Cem", "Verwarnung", now)
        };
        // Two of the three votes for Durchfahrtsstrafe make a majority among 3 members.
        var majority = DecisionConsensusPolicy.Calculate(votes, 3);
        // Finalising with the majority's choice needs no reason, while a different penalty is
        // refused with a short reason and allowed as a leader override with a fuller one.
        Assert.True(DecisionFinalizationPolicy.Assess(majority, "Durchfahrtsstrafe", "").Allowed);
        Assert.False(DecisionFinalizationPolicy.Assess(majority, "Disqualifikation", "zu kurz").Allowed);
        Assert.True(DecisionFinalizationPolicy.Assess(majority, "Disqualifikation", "Wiederholtes Abdrängen").LeaderOverride);

        // One vote each for two penalties out of 3 gives no majority, and then even a penalty that
        // did receive a vote is refused.
        var split = DecisionConsensusPolicy.Calculate(votes.Take(1).Append(votes[2]), 3);
        Assert.False(split.HasMajority);
        Assert.False(DecisionFinalizationPolicy.Assess(split, "Durchfahrtsstrafe", "").Allowed);
    }

    [Fact]
    public void APenaltyGivesItsIRacingCommandAndAWarningNone()
    {
        // Stop-and-Hold maps to !black with its seconds, and a car number given with or without #
        // yields the same #12 target.
        Assert.True(IRacingPenaltyPolicy.TryCreate("Stop-and-Hold 10 Sekunden", "#12", out var hold, out _));
        Assert.Equal("!black #12 10", hold.Command);
        Assert.True(IRacingPenaltyPolicy.TryCreate("Disqualifikation", "12", out var dq, out _));
        Assert.Equal("!dq #12", dq.Command);
        // A warning produces no command and is only a notification, while no further action
        // produces no penalty at all.
        Assert.True(IRacingPenaltyPolicy.TryCreate("Verwarnung", "12", out var warning, out _));
        Assert.Null(warning.Command);
        Assert.True(warning.NotificationOnly);
        Assert.False(IRacingPenaltyPolicy.TryCreate("Keine weitere Maßnahme", "12", out _, out _));

        Assert.True(PenaltyNotificationPolicy.TryCreate("12", "Verwarnung", "Abdrängen", out var message, out _));
        // The warning's notification starts with the car's /#12 address.
        Assert.StartsWith("/#12 ", message);
    }

    [Fact]
    public void AnUnclearPenaltyDispatchBlocksASecondSendUntilReleased()
    {
        var incident = new IncidentItem();
        // TryBegin claims the dispatch, and marking it uncertain after a timeout blocks every
        // later TryBegin until it is released for retry, so a penalty with unknown delivery is not
        // sent twice.
        Assert.True(PenaltyDispatchPolicy.TryBegin(incident, "Leitung", "!black #12 D", DateTime.Now, Guid.NewGuid(), out _));
        PenaltyDispatchPolicy.MarkUncertain(incident, "Zeitüberschreitung");
        Assert.True(PenaltyDispatchPolicy.RequiresResolution(incident));
        Assert.False(PenaltyDispatchPolicy.TryBegin(incident, "Leitung", "!black #12 D", DateTime.Now, Guid.NewGuid(), out _));
        Assert.True(PenaltyDispatchPolicy.TryReleaseForRetry(incident, "Leitung", out _));
        Assert.True(PenaltyDispatchPolicy.TryBegin(incident, "Leitung", "!black #12 D", DateTime.Now, Guid.NewGuid(), out _));
        // Once marked sent, the penalty counts as applied and no new dispatch can begin.
        PenaltyDispatchPolicy.MarkSent(incident, DateTime.Now);
        Assert.True(incident.PenaltyApplied);
        Assert.False(PenaltyDispatchPolicy.TryBegin(incident, "Leitung", "!black #12 D", DateTime.Now, Guid.NewGuid(), out _));
    }

    [Fact]
    public void AStewardMayNotSendToAllButALeaderMay()
    {
        // Stewards may send penalty commands to a single car but neither /all messages nor
        // !yellow; a leader may message all, and an observer may not even message one car.
        Assert.False(IRacingCommandPolicy.IsAuthorized("Rennkommission", "/all Bitte sauber fahren"));
        Assert.False(IRacingCommandPolicy.IsAuthorized("Rennkommission", "!yellow"));
        Assert.True(IRacingCommandPolicy.IsAuthorized("Rennkommission", "!black #12 D"));
        Assert.True(IRacingCommandPolicy.IsAuthorized("Reko-Leiter", "/all Bitte sauber fahren"));
        Assert.False(IRacingCommandPolicy.IsAuthorized("Beobachter", "/#12 Hallo"));
    }

    [Fact]
    public void TheAutoStewardCountsLiveReportsWhileTheDesksFilterHidesThem()
    {
        var store = new System.Collections.ObjectModel.ObservableCollection<IncidentItem>();
        var context = new RaceControlWorkspaceContext(store, []);
        context.UpdateSnapshot(new RaceControlSnapshot(true, "Spa", "spa", 19, 2, 600, 1200, -1, "Racing", "Green", true, "NotPacing", []) { SessionKey = "iracing|123|spa|2" });
        var sent = new List<string>();
        var rule = new AutoStewardRule { Enabled = true, Name = "Kontakte", Threshold = 2, WindowSeconds = 60, Action = "AUTO: !yellow" };
        // The send delegate records each command and reports success, and CanArm returning true
        // allows Arm to start the rule.
        using var automation = new RaceAutomationService(context, [], [rule], command => { sent.Add(command); return Task.FromResult((true, "")); }) { CanArm = () => true };
        automation.Arm();
        // Two contacts from different cars within the 60-second window reach the threshold of 2.
        foreach (var carIdx in new[] { 4, 9 })
            store.Insert(0, new IncidentItem { Type = "Kontakt", Source = "iRacing Live", Confidence = 90, CarIdx = carIdx, Time = DateTime.Now.AddSeconds(1) });
        // The desk on "Abgeschlossen" refills the store with none of the open reports.
        store.Clear();
        // Tick still fires although the store is now empty, so the rule counted the reports as
        // they were inserted; the AUTO: prefix is stripped from the command sent.
        automation.Tick();
        Assert.Equal(["!yellow"], sent);
    }
}
