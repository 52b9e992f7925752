using TorreNex.Host.Catalog;

namespace TorreNex.Host.Player;

/// <summary>
/// AddedBy is nullable, so consumers must handle plays with no adder. Auto marks a play the picker
/// chose rather than one added by hand.
/// </summary>
public sealed record PlayRecord(
    CatalogTrack Track,
    PlayerArtist Artist,
    bool Auto,
    string? AddedBy,
    DateTimeOffset PlayedUtc);

/// <summary>One skip event, as stored in the play_skips table.</summary>
public sealed record SkipRecord(
    string Source,
    string TrackId,
    bool Auto,
    double Position,
    DateTimeOffset SkippedUtc);

/// <summary>A raw history row (play_history shape).</summary>
public sealed record PlayRow(
    string Source,
    string TrackId,
    bool Auto,
    string? AddedBy,
    DateTimeOffset PlayedUtc);

/// <summary>A per-track completed-play count imported from v1
/// (the play_counts_v1 table).</summary>
public sealed record V1CountRow(string Source, string TrackId, int Plays);

/// <summary>The autoplay scorer's read bundle; a null <c>V1Counts</c> means
/// there are no v1 counts.
/// <c>Plays</c> may be empty, but <c>V1Counts</c> may still carry the only
/// signal a library has.</summary>
public sealed record AutoplayData(
    IReadOnlyList<PlayRow> Plays,
    IReadOnlyList<SkipRecord> Skips,
    IReadOnlyList<V1CountRow>? V1Counts);

/// <summary>Persists every play so Smart Autoplay can keep genre/artist affinity
/// across restarts. <c>RecordSkip</c> and <c>LoadAutoplayData</c> are
/// optional so fakes keep compiling; the SQLite implementation honours
/// both.</summary>
public interface IPlayHistory
{
    /// <summary>
    /// This is the only member without a default, so every implementation, fakes included, must
    /// handle plays.
    /// </summary>
    void Record(PlayRecord play);
    /// <summary>
    /// The default body does nothing, so an implementation that doesn't override it drops skips
    /// silently. Default interface members are reachable only through an IPlayHistory reference,
    /// not through the concrete class type.
    /// </summary>
    void RecordSkip(SkipRecord skip) { }

    /// <summary>Everything the autoplay scorer needs from persisted
    /// history: v2 plays since <paramref name="since"/>, skips since the same point,
    /// and true v1 per-track counts.</summary>
    AutoplayData? LoadAutoplayData(DateTimeOffset since) => null;
}
