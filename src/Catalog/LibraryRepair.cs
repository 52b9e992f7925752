using TorreNex.Host.Music;
using TorreNex.Host.Player;

namespace TorreNex.Host.Catalog;

public sealed record RepairedSong(string Artist, string Title, string? NewId);

public sealed record RepairReport(
    int Checked,
    IReadOnlyList<RepairedSong> Repaired,
    IReadOnlyList<RepairedSong> NotFound);

// Keeps the local library fresh against Apple's catalog. Apple re-issues a song's
// numeric ID from time to time. When a track fails to resolve the reason is often
// a re-issued ID - search in the same store by artist and title for the one that's
// live now. MusicProxy does the lookup; this rewrites the catalog.
public sealed class LibraryRepair : ITrackRepair
{
    private readonly MusicProxy _music;
    private readonly CatalogStore _store;
    private readonly ILogger<LibraryRepair> _log;

    public LibraryRepair(MusicProxy music, CatalogStore store, ILogger<LibraryRepair> log)
        => (_music, _store, _log) = (music, store, log);

    // A track that stopped resolving: get its new ID, write it to the library, and
    // hand back a corrected copy. Null when Apple's catalog doesn't know the song
    // any more (or the proxy is unavailable) - there's nothing to repair to.
    public async Task<CatalogTrack?> RepairAsync(CatalogTrack track, CancellationToken ct)
    {
        var newId = await _music.FindAppleReplacementAsync(track, ct);
        if (newId == null) return null;
        // The store is rewritten before the corrected copy is returned, so callers holding the old
        // ID see the new one on their next load.
        _store.ReplaceTrackId(track.Source, track.TrackId, newId);
        _log.LogInformation("Apple moved {Artist} - {Title}: {Old} is now {New}.",
            track.Artist, track.Title, track.TrackId, newId);
        return track with { TrackId = newId };
    }

    // Check every Apple track in the library and repair the ones Apple has
    // re-issued. Returns null when the check can't happen - the proxy not yet up.
    public async Task<RepairReport?> CheckLibraryAsync(CancellationToken ct)
    {
        // A missing snapshot counts as an empty library. The check then reports zero checked
        // rather than failing.
        var apple = (_store.Load()?.Artists ?? []).SelectMany(a => a.Tracks)
            .Where(t => t.Source == "apple").ToList();
        // A null set means the lookup couldn't run at all. An empty set means every Apple track
        // still resolves, and the report then lists nothing.
        var missing = await _music.AppleMissingAsync(apple, ct);
        if (missing == null) return null;

        var repaired = new List<RepairedSong>();
        var notFound = new List<RepairedSong>();
        // Each distinct missing ID is repaired once, however many library entries share it.
        // Checked counts every Apple track, duplicates included, so it can exceed Repaired plus
        // NotFound.
        foreach (var t in apple.Where(t => missing.Contains(t.TrackId)).DistinctBy(t => t.TrackId))
        {
            // Repairs run one at a time, so store writes never overlap.
            var fixedTrack = await RepairAsync(t, ct);
            (fixedTrack == null ? notFound : repaired).Add(new RepairedSong(t.Artist, t.Title, fixedTrack?.TrackId));
        }
        if (notFound.Count > 0)
            _log.LogInformation("Library check: no current Apple Music match for {Songs}.",
                string.Join("; ", notFound.Select(s => s.Artist + " - " + s.Title)));
        return new RepairReport(apple.Count, repaired, notFound);
    }
}
