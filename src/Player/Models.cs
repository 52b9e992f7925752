/*
 * Positional records describing the player: artists, queue entries pairing a catalog track with
 * its artist, timestamped errors, and a whole-player state snapshot.
 */
using TorreNex.Host.Catalog;

namespace TorreNex.Host.Player;

public sealed record PlayerArtist(long Id, string Name, string Genre, string ImageUrl);

public sealed record QueueEntry(long Key, CatalogTrack Track, PlayerArtist Artist, bool Auto, string AddedBy);

public sealed record PlayerError(long Key, string Message, DateTimeOffset At);

/// <summary>
/// Every parameter after OutputId has a default, so construction can omit them; omitted, SmartPlay
/// is true, Seek null and AppVersion empty.
/// </summary>
public sealed record PlayerState(
    long Version,
    QueueEntry? Current,
    IReadOnlyList<QueueEntry> Queue,
    bool Playing,
    double Position,
    double Duration,
    double Volume,
    bool Autoplay,
    bool AutoplayAllowed,
    IReadOnlyList<string> AutoplayGenres,
    PlayerError? LastError,
    string OutputId,
    long CatalogVersion = 0,
    bool LyricsAllowed = false,
    bool VisualizerAllowed = false,
    PlayerSeek? Seek = null,
    string AppVersion = "",
    bool PartyMode = false,
    bool SmartPlay = true);
