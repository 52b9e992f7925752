/*
 * Immutable record describing one group of rooms with its playback state, volume, source and
 * track.
 */
namespace TorreNex.Host.Sonos;

public sealed record SonosGroup(
    string Id,
    string CoordinatorUuid,
    string Name,
    IReadOnlyList<SonosRoom> Rooms,
    bool Playing,
    int Volume,
    SonosSource Source,
    SonosTrack Track);
