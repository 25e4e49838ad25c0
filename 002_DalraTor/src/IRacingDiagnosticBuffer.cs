namespace DalraTor;

/// <summary>
/// Garde une histoire bornée des trames récentes. Les trames identiques ne
/// sont pas fusionnées, seul un intervalle minimal par session limite la capture:
/// un diagnostic de DQ dépend justement du passage exact
/// de pit, position, lap, gaps et statut d'une voiture.
/// </summary>
public sealed class IRacingDiagnosticBuffer {
    private readonly int _capacity;
    private readonly TimeSpan _minimumInterval;
    private readonly Queue<IRacingDiagnosticFrame> _frames = new();
    private readonly object _sync = new();
    private DateTime _lastCaptureUtc;
    private string _lastSessionKey = "";

    public IRacingDiagnosticBuffer(int capacity = 600, TimeSpan? minimumInterval = null) {
        if (capacity is < 1 or > 10_000) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        _minimumInterval = minimumInterval ?? TimeSpan.FromSeconds(1);
        if (_minimumInterval < TimeSpan.Zero || _minimumInterval > TimeSpan.FromMinutes(1))
            throw new ArgumentOutOfRangeException(nameof(minimumInterval));
    }

    /// <returns>true quand la trame a réellement été conservée</returns>
    public bool Add(IRacingDiagnosticFrame frame) {
        ArgumentNullException.ThrowIfNull(frame);
        // Local times are converted so the interval test compares UTC with UTC.
        var normalized = frame with { CapturedAtUtc = frame.CapturedAtUtc.Kind == DateTimeKind.Utc
            ? frame.CapturedAtUtc : frame.CapturedAtUtc.ToUniversalTime() };
        // The car list is copied into an array, so a caller changing its collection later does not
        // alter the stored frame.
        normalized = normalized with { Cars = normalized.Cars?.ToArray() ?? Array.Empty<IRacingDiagnosticCar>() };
        lock (_sync) {
            // Throttling applies only within one session: a new session key is stored at once,
            // even one millisecond after the previous frame.
            if (string.Equals(normalized.SessionKey, _lastSessionKey, StringComparison.Ordinal)
                && _lastCaptureUtc != default && normalized.CapturedAtUtc - _lastCaptureUtc < _minimumInterval)
                return false;
            _frames.Enqueue(normalized);
            _lastCaptureUtc = normalized.CapturedAtUtc;
            _lastSessionKey = normalized.SessionKey;
            while (_frames.Count > _capacity) _frames.Dequeue();
            return true;
        }
    }

    public IReadOnlyList<IRacingDiagnosticFrame> Snapshot() {
        lock (_sync) return _frames.ToArray();
    }
}
