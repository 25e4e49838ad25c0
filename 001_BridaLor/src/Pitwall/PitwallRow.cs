/*
 * Holds the immutable records behind the timing table and the lap list, plus the item the grid
 * binds to. PitwallRowView keeps one object per car and swaps in each new PitwallRow through
 * Update. It raises PropertyChanged for Data only when the new record differs by value, and each
 * highlight flag raises its own event only when it really changes.
 */
using System.ComponentModel;

namespace BridaLor.Pitwall;

/// <summary>One line of the timing table; all shown values are texts, "—" where unknown.</summary>
public sealed record PitwallRow(int CarIdx, int ClassId, string ClassName, string Color, string Position, string ClassPosition,
    string Number, string Team, string Driver, string Laps, string Last, string Best, string Pace, string Gap, string Interval,
    string Status, string PitVisits, string PitTime)
{
    /// <summary>
    /// NaN while the car has no best lap; the text columns use "—" instead.
    /// </summary>
    public double BestSeconds { get; init; } = double.NaN;
    public string IRating { get; init; } = "—";
    public string SafetyRating { get; init; } = "—";
    public string StatusColor { get; init; } = "#777777";
    public string LastPit { get; init; } = "—";
    public string BestLapNumber { get; init; } = "";
    public string StintLaps { get; init; } = "—";
    public string Stops { get; init; } = "—";
    public string TireType { get; init; } = "—";
    public DateTime LineCrossedUtc { get; init; }
    public bool IsClassBest { get; init; }
    public string Sectors { get; init; } = "—";
}

/// <summary>A recorded lap; IncludedInAverage marks a clean lap that counts for the pace.</summary>
public sealed record PitwallLap(int Number, double Seconds, bool IncludedInAverage, string Driver)
{
    public string Time => PitwallModel.LapText(Seconds);
    /// <summary>
    /// An unusable time reads as unavailable, a counted lap has no note, and any other lap gets the
    /// reason text.
    /// </summary>
    public string Note => !PitwallModel.ValidLap(Seconds) ? "nicht verfügbar" : IncludedInAverage ? "" : "Boxe, Fahrerwechsel oder unvollständig";
}

public sealed record PitwallClass(int Id, string Label);

public sealed record PitwallChoice(string Id, string Label);

/// <summary>The timing grid's item: the current row plus the highlight flags the view sets.</summary>
public sealed class PitwallRowView(PitwallRow row) : INotifyPropertyChanged
{
    private bool _isTeamCar, _isClassStart, _isFlashing;

    /// <summary>
    /// Replaced only through Update, so every change of Data is announced.
    /// </summary>
    public PitwallRow Data { get; private set; } = row;
    public bool IsTeamCar { get => _isTeamCar; set => Set(ref _isTeamCar, value, nameof(IsTeamCar)); }
    public bool IsClassStart { get => _isClassStart; set => Set(ref _isClassStart, value, nameof(IsClassStart)); }
    public bool IsFlashing { get => _isFlashing; set => Set(ref _isFlashing, value, nameof(IsFlashing)); }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(PitwallRow row)
    {
        // Record equality compares every positional and init value. A row rebuilt with the same
        // content on each refresh therefore raises no notification.
        if (row == Data) return;
        Data = row;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Data)));
    }

    private void Set(ref bool field, bool value, string name)
    {
        // Setting a flag to its current value raises no event, which keeps the grid from restyling
        // rows that did not change.
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
