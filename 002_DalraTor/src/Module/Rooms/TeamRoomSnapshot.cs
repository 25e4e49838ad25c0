using BridaLor.Pitwall;

namespace DalraTor.Module.Rooms;

/// <summary>The team room at one moment: the last state, whether it is live, example data, and seconds since it arrived.</summary>
public sealed record TeamRoomSnapshot(TeamState? State, bool IsConnected, bool IsExample, double ReceiveAge);
