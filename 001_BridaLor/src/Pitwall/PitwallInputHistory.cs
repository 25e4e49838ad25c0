/*
 * Keeps a rolling, time-ordered buffer of one team member's shared driver inputs, taken from team
 * room snapshots, so callers can read the newest sample or one from a chosen delay back.
 * UpdateRoom checks the room, the viewer's rights and the chosen member, then feeds Update, which
 * appends a sample only when session time advances and trims the queue. After a pause, the first
 * new sample is marked as a break. Any change of room, member, session or stream identity clears
 * the history.
 */
using DalraTor.Module.Rooms;
namespace BridaLor.Pitwall;

public sealed class PitwallInputHistory
{
    private readonly Queue<TeamDriverInputs> _samples = new();
    private string _identity = "";
    private double _lastTime = -1;
    private DateTime _advanced;
    private string _roomIdentity = "";
    private string _memberId = "";
    /// <summary>
    /// Session times of samples that arrived first after a pause; each mark leaves when its sample
    /// is dequeued.
    /// </summary>
    private readonly HashSet<double> _breaks = [];
    private bool _breakPending;

    public bool IsLive { get; private set; }
    public IReadOnlyCollection<TeamDriverInputs> Samples => _samples;
    public TeamDriverInputs? Latest => IsLive && _samples.Count > 0 ? _samples.Last() : null;
    public double LastTime => _lastTime;

    public TeamDriverInputs? AtDelay(double delay)
    {
        if (!IsLive) return null;
        // Delay is clamped to 0..10 seconds and non-finite becomes 0; e.g. last time 100 and delay
        // 12 give target 90.
        var target = _lastTime - Math.Clamp(double.IsFinite(delay) ? delay : 0, 0, 10);
        var from = _samples.LastOrDefault(s => s.SessionTime <= target + .00001);
        var to = _samples.FirstOrDefault(s => s.SessionTime > target + .00001);
        // Returns the last sample at or before target only within 0.15 s of it and not across a
        // break; e.g. samples at 89.9 and a break at 95 with target 90 give null.
        return from != null && to != null && _breaks.Contains(to.SessionTime) && target - from.SessionTime > .00001
            || from == null || !(target - from.SessionTime <= .15) ? null : from;
    }

    public bool BreakBefore(double time) => _breaks.Contains(time);

    public void Clear()
    {
        _samples.Clear(); _breaks.Clear(); _breakPending = false;
        _identity = ""; _roomIdentity = ""; _memberId = ""; _lastTime = -1; IsLive = false;
    }

    public void Pause(DateTime now)
    {
        IsLive = false; _breakPending = true;
        // A paused buffer survives up to 20 seconds after its last advance.
        if (_samples.Count > 0 && now - _advanced > TimeSpan.FromSeconds(20)) Clear();
    }

    public void UpdateRoom(TeamRoomSnapshot room, string session, string number, string driver, bool example, DateTime now)
    {
        if (room.State == null || room.IsExample != example || !double.IsFinite(room.ReceiveAge) || room.ReceiveAge < 0) { Clear(); return; }
        var identity = room.State.RoomCode + "|" + room.State.SelfId + "|" + session + "|" + number + "|" + driver;
        if (identity != _roomIdentity) Clear();
        _roomIdentity = identity;
        if (!room.IsConnected || room.ReceiveAge >= 3) { Pause(now); return; }
        var previous = room.State.Members.FirstOrDefault(m => m.Id == _memberId);
        if (_memberId.Length > 0 && previous == null) { Clear(); return; }
        var previousData = previous?.Data;
        if (previousData != null && (previousData.SessionId != session || previousData.Number != number || previousData.Driver != driver || false == previousData.InputSharing)) { Clear(); return; }
        var matching = room.State.Members.Where(m => m.Data is var d && d != null && d.SessionId == session && d.Number == number && d.Driver == driver).ToArray();
        // Keeps the tracked member while it still matches; otherwise prefers members with inputs,
        // then the lowest age, then the lowest id in ordinal order.
        var member = matching.FirstOrDefault(m => m.Id == _memberId)
            ?? matching.OrderBy(m => m.Data?.Inputs == null ? 1 : 0).ThenBy(m => m.AgeSeconds).ThenBy(m => m.Id, StringComparer.Ordinal).FirstOrDefault();
        if (member == null) { Pause(now); return; }
        var self = room.State.Members.FirstOrDefault(m => m.Id == room.State.SelfId);
        // Watching another member needs the Renningenieur role, plus CanViewPitwall from protocol
        // version 2.
        if (self != null && self.Id != member.Id && (self.Role != "Renningenieur" || room.State.ProtocolVersion >= 2 && !self.CanViewPitwall)) { Clear(); return; }
        if (member.Data is { InputSharing: false }) { Clear(); return; }
        _memberId = member.Id;
        var inputs = member.Data?.Inputs;
        // Combined age of 3 seconds or more counts as stale; the sample below is fresh only under
        // 1 second.
        if (inputs == null || !TeamDriverInputs.Valid(inputs) || !double.IsFinite(member.AgeSeconds) || member.AgeSeconds < 0 || member.AgeSeconds + room.ReceiveAge >= 3) { Pause(now); return; }
        Update(new(room.State.RoomCode + "|" + member.Id + "|" + session + "|" + number + "|" + driver + "|" + inputs.StreamId, inputs, member.AgeSeconds + room.ReceiveAge < 1), now);
        // Update may have cleared these, so they are set again.
        _roomIdentity = identity; _memberId = member.Id;
    }

    public void Update(PitwallInputSelection? selected, DateTime now)
    {
        if (selected?.Inputs == null || !TeamDriverInputs.Valid(selected.Inputs)) { Clear(); return; }
        var sample = selected.Inputs;
        // A new identity, or session time falling back by over 1 s, restarts the history.
        if (selected.Identity != _identity || sample.SessionTime < _lastTime - 1) Clear();
        _identity = selected.Identity;
        if (sample.SessionTime > _lastTime)
        {
            if (_breakPending) { _breaks.Add(sample.SessionTime); _breakPending = false; }
            _lastTime = sample.SessionTime; _advanced = now; _samples.Enqueue(sample);
            // Caps the queue at 4096 samples and a 20 s span.
            while (_samples.Count > 4096 || (_samples.Count > 0 && sample.SessionTime - _samples.Peek().SessionTime > 20))
                _breaks.Remove(_samples.Dequeue().SessionTime);
        }
        // Not live means pausing, so the next advancing sample is marked as a break.
        IsLive = selected.Fresh && now - _advanced < TimeSpan.FromSeconds(1); if (!IsLive) Pause(now);
    }
}
