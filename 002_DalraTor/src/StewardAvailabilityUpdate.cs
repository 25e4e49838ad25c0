/*
 * Bundles three read-only participant lists and a count into one value.
 */
namespace DalraTor;

/// <summary>
/// Record equality compares these lists by reference, not element by element.
/// </summary>
public sealed record StewardAvailabilityUpdate(
    IReadOnlyList<RoomParticipant> ImmediateReleases,
    IReadOnlyList<RoomParticipant> ProtectedDisconnects,
    IReadOnlyList<RoomParticipant> Reconnected,
    int PendingDisconnects);
