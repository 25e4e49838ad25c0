using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DalraTor;

public sealed class RaceControlWorkspaceContext : INotifyPropertyChanged
{
    /// <summary>
    /// Null until the first UpdateSnapshot.
    /// </summary>
    private RaceControlSnapshot _snapshot = null!;
    private RaceCarItem? _selectedCar;
    private IncidentItem? _selectedIncident;
    private readonly List<IncidentItem> _sessionIncidents = [];

    public RaceControlWorkspaceContext(
        ObservableCollection<IncidentItem> incidents,
        ObservableCollection<DriverNote> driverNotes)
    {
        Incidents = incidents;
        DriverNotes = driverNotes;
        OperationsClient = new(this);
        // The desk rebuilds its list from the snapshot's incidents, so every incident of the store,
        // the loaded ones too, is kept here, also while a filter hides it. A copy of an incident
        // takes the place of the one kept; a new one at the top of the store goes to the top here
        // too; a room's state snapshot replaces them all (ReplaceSessionIncidents).
        _sessionIncidents.AddRange(incidents);
        Incidents.CollectionChanged += (_, e) =>
        {
            foreach (IncidentItem incident in e.NewItems ?? Array.Empty<IncidentItem>())
            {
                var kept = _sessionIncidents.FindIndex(item => item.Id == incident.Id);
                if (kept >= 0) _sessionIncidents[kept] = incident;
                else _sessionIncidents.Insert(e.NewStartingIndex == 0 ? 0 : _sessionIncidents.Count, incident);
            }
            // The last snapshot shows them at once, also while no new one comes (sim closed, example mode).
            if (_snapshot is not null) _snapshot = _snapshot with { Incidents = _sessionIncidents.ToArray() };
        };
    }

    /// <summary>A room's state snapshot takes the place of the session's incidents, in its order.</summary>
    public void ReplaceSessionIncidents(IEnumerable<IncidentItem> incidents)
    {
        _sessionIncidents.Clear();
        _sessionIncidents.AddRange(incidents);
        if (_snapshot is not null) _snapshot = _snapshot with { Incidents = _sessionIncidents.ToArray() };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised when the selected car or the selected incident changes.
    /// </summary>
    public event Action? SelectionChanged;

    /// <summary>
    /// Raised when an open incident details view should refresh its fields in place.
    /// </summary>
    public event Action<IncidentItem>? IncidentDetailsChanged;

    /// <summary>Raised once per telemetry snapshot push, so listeners can refresh
    /// leaderboards and gauges in place.</summary>
    public event Action<RaceControlSnapshot>? SnapshotChanged;

    /// <summary>Raised after an incoming driver note has been applied.</summary>
    public event Action? DriverNotesChanged;

    public ObservableCollection<IncidentItem> Incidents { get; }
    /// <summary>Every incident of the session, also those the desk's filter leaves out of Incidents.</summary>
    public IReadOnlyList<IncidentItem> SessionIncidents => _sessionIncidents;
    public ObservableCollection<RaceCarItem> Cars { get; } = [];
    public ObservableCollection<CameraItem> Cameras { get; } = [];
    public ObservableCollection<DriverNote> DriverNotes { get; }
    public RaceOperationsClient OperationsClient { get; }

    public string SelectedSessionId => _snapshot?.SessionKey ?? "";

    /// <summary>The car index whose marker was clicked last; -1 when the selection follows live.</summary>
    public int SelectionSource { get; set; } = -1;

    public void ClearSelection()
    {
        SelectedIncident = null;
        SelectedCar = null;
    }

    /// <summary>Leaves any picked car or incident, so the views follow the live field again.</summary>
    public void ReturnToLive()
    {
        SelectionSource = -1;
        ClearSelection();
    }

    public RaceControlSnapshot Snapshot
    {
        get => _snapshot;
        private set => Set(ref _snapshot, value);
    }

    public RaceCarItem? SelectedCar
    {
        get => _selectedCar;
        set
        {
            if (Set(ref _selectedCar, value))
                SelectionChanged?.Invoke();
        }
    }

    /// <summary>
    /// Setting a non-null value also syncs <see cref="SelectedCar"/> to the matching car in
    /// <see cref="Cars"/> (or null if none matches). Raises <see cref="SelectionChanged"/>
    /// whenever the value changes.
    /// </summary>
    public IncidentItem? SelectedIncident
    {
        get => _selectedIncident;
        set
        {
            // Clearing the incident to null leaves SelectedCar as it was.
            if (!Set(ref _selectedIncident, value)) return;
            if (value is not null)
            {
                // The SelectedCar setter raises SelectionChanged on its own when the car changes.
                SelectedCar = Cars.FirstOrDefault(c =>
                    c.CarIdx == value.CarIdx ||
                    (!string.IsNullOrWhiteSpace(value.CarNumber) && c.Number == value.CarNumber));
            }
            SelectionChanged?.Invoke();
        }
    }

    public void UpdateSnapshot(RaceControlSnapshot snapshot)
    {
        // Invoke is synchronous, so the collections are already updated when a call from another
        // thread returns.
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            Application.Current.Dispatcher.Invoke(() => UpdateSnapshot(snapshot));
            return;
        }

        // Preserve the selection across the Clear/foreach-rebuild below: replacing the
        // collection's contents resets any list-view's SelectedItem to null, which would
        // otherwise flip every window's binding back to empty on every telemetry push.
        var selectedNumber = SelectedCar?.Number ?? string.Empty;

        Cars.Clear();
        // OrderBy is stable, so cars sharing a position keep their snapshot order. A position of
        // zero or less sorts after every ranked car: positions 3, 0, 1 become 1, 3, 0.
        foreach (var car in snapshot.Cars.OrderBy(c => c.Position <= 0 ? int.MaxValue : c.Position))
            Cars.Add(car);

        // Assigned after Cars is rebuilt, so PropertyChanged listeners read the new list. Pushing
        // the same instance raises nothing.
        Snapshot = snapshot with { Session = new(snapshot.SessionKey), Incidents = _sessionIncidents.ToArray() };

        // The selection is restored by car number. If that car is missing from the new snapshot,
        // SelectedCar becomes null.
        if (!string.IsNullOrWhiteSpace(selectedNumber))
            SelectedCar = Cars.FirstOrDefault(c => c.Number == selectedNumber);

        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>Replaces the camera list with one entry per group and camera number, ordered
    /// by group then number; leaves the list untouched if nothing changed.</summary>
    public void UpdateCameras(IEnumerable<CameraItem> cameras)
    {
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            Application.Current.Dispatcher.Invoke(() => UpdateCameras(cameras));
            return;
        }

        // First() keeps the earliest entry for each group and number pair. Entries outside 0 to
        // 65535 are dropped, and the list is capped at 1000 cameras.
        var distinct = cameras
            .Where(camera => camera.GroupNumber >= 0
                           && camera.GroupNumber <= ushort.MaxValue
                           && camera.Number >= 0
                           && camera.Number <= ushort.MaxValue)
            .GroupBy(camera => (camera.GroupNumber, camera.Number))
            .Select(group => group.First())
            .OrderBy(camera => camera.GroupNumber)
            .ThenBy(camera => camera.Number)
            .Take(1000)
            .ToArray();

        // Names are part of the comparison, so a renamed camera still triggers a rebuild. An
        // unchanged list is not cleared and re-added.
        if (Cameras.Select(camera => (
                    camera.GroupNumber,
                    camera.Number,
                    camera.GroupName,
                    camera.Name))
                .SequenceEqual(distinct.Select(camera => (
                    camera.GroupNumber,
                    camera.Number,
                    camera.GroupName,
                    camera.Name))))
        {
            return;
        }

        Cameras.Clear();
        foreach (var camera in distinct)
            Cameras.Add(camera);
    }

    /// <summary>Raises <see cref="IncidentDetailsChanged"/> for <paramref name="incident"/>.</summary>
    public void NotifyIncidentDetailsChanged(IncidentItem incident) =>
        IncidentDetailsChanged?.Invoke(incident);

    /// <summary>
    /// Returns the driver note for this car, creating and registering a new empty one if none
    /// exists.
    /// </summary>
    public DriverNote GetOrCreateNote(RaceCarItem car)
    {
        var note = DriverNotes.FirstOrDefault(n => n.CarNumber == car.Number);
        if (note is not null) return note;
        note = new DriverNote { CarNumber = car.Number, DriverName = car.Driver };
        DriverNotes.Add(note);
        return note;
    }

    /// <summary>
    /// Applies an incoming driver note if its revision is not older than the local copy and
    /// returns whether it was applied. Equal revisions are accepted.
    /// </summary>
    public bool ApplyDriverNote(DriverNote incoming)
    {
        // Car numbers match ignoring case here, while GetOrCreateNote compares them exactly.
        var existing = DriverNotes.FirstOrDefault(note => note.CarNumber.Equals(incoming.CarNumber, StringComparison.OrdinalIgnoreCase));
        // Only a strictly older revision is rejected. With a local revision of 3, an incoming 3
        // overwrites the note and an incoming 2 returns false.
        if (existing is not null && incoming.Revision < existing.Revision) return false;

        if (existing is null)
        {
            existing = new DriverNote { CarNumber = incoming.CarNumber };
            DriverNotes.Add(existing);
        }

        // Fields are copied onto the existing instance rather than swapping it, so any view
        // holding that note sees the update.
        existing.DriverName = incoming.DriverName;
        existing.Text = incoming.Text;
        existing.UpdatedAt = incoming.UpdatedAt;
        existing.UpdatedBy = incoming.UpdatedBy;
        existing.Revision = incoming.Revision;
        DriverNotesChanged?.Invoke();
        return true;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
