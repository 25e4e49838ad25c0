// Stand-in for the SVappsLAB.iRacingTelemetrySDK package (not served): the commands sent back to
// the simulator. They cannot reach a simulator here, so each call is recorded in
// TelemetryFeed.SimControlCalls as "Group.Method(arguments)".
namespace SVappsLAB.iRacingTelemetrySDK.SimControl;

public enum ReplaySearchMode
{
    ToStart, ToEnd, PrevLap, NextLap, PrevIncident, NextIncident
}

public interface ISimController
{
    ICameraCommands Camera { get; }
    IReplayCommands Replay { get; }
    IPitCommands Pit { get; }
}

public interface ICameraCommands
{
    void SwitchToCar(string carNumber, int group, int camera);
}

public interface IReplayCommands
{
    void SetPlaySpeed(int speed, bool slowMotion);
    void SearchSessionTime(int sessionNumber, int milliseconds);
    void Search(ReplaySearchMode mode);
}

public interface IPitCommands
{
    void Fuel(int litres);
    void ClearFuel();
    void ChangeAllTires();
    void ClearTires();
    void FastRepair();
    void ClearFastRepair();
}

/// <summary>
/// Each call only appends a string: SetPlaySpeed(2, false) is kept as
/// "Replay.SetPlaySpeed(2,False)" and Search(ReplaySearchMode.NextLap) as "Replay.Search(NextLap)".
/// The package instead sends each command to the running simulator.
/// </summary>
internal sealed class RecordingSimController : ISimController, ICameraCommands, IReplayCommands, IPitCommands
{
    public ICameraCommands Camera => this;
    public IReplayCommands Replay => this;
    public IPitCommands Pit => this;

    public void SwitchToCar(string carNumber, int group, int camera) => TelemetryFeed.Record($"Camera.SwitchToCar({carNumber},{group},{camera})");
    public void SetPlaySpeed(int speed, bool slowMotion) => TelemetryFeed.Record($"Replay.SetPlaySpeed({speed},{slowMotion})");
    public void SearchSessionTime(int sessionNumber, int milliseconds) => TelemetryFeed.Record($"Replay.SearchSessionTime({sessionNumber},{milliseconds})");
    public void Search(ReplaySearchMode mode) => TelemetryFeed.Record($"Replay.Search({mode})");
    public void Fuel(int litres) => TelemetryFeed.Record($"Pit.Fuel({litres})");
    public void ClearFuel() => TelemetryFeed.Record("Pit.ClearFuel()");
    public void ChangeAllTires() => TelemetryFeed.Record("Pit.ChangeAllTires()");
    public void ClearTires() => TelemetryFeed.Record("Pit.ClearTires()");
    public void FastRepair() => TelemetryFeed.Record("Pit.FastRepair()");
    public void ClearFastRepair() => TelemetryFeed.Record("Pit.ClearFastRepair()");
}
