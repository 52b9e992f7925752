using System.Collections.Concurrent;
using System.Data;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace TorreNex.Host.Catalog;

/// A track as returned to the UI. Shape mirrors the front-end `Track` type.
public sealed record CatalogTrack(
    string Source, string TrackId, string Kind,
    string Title, string Artist, string Album, string ArtworkUrl);

/// <summary>
/// Genres and artists are handed to the UI as one unit, so a caller reads both from the same load
/// rather than pairing lists from separate calls.
/// </summary>
public sealed record CatalogSnapshot(
    IReadOnlyList<string> Genres, IReadOnlyList<CatalogArtist> Artists);

/// Supplies the library to `/api/catalog`.
public interface ICatalogSource
{
    CatalogSnapshot Load();

    /// Bumps whenever the library changes, including changes made outside this
    /// process (other instances share the database file). Snapshots built at a
    /// given version are discarded when the version moves on.
    long Version => 0;

    /// <summary>
    /// The default accessors drop every handler, so a source that keeps these defaults never raises
    /// Changed.
    /// </summary>
    event Action? Changed
    {
        add { }
        remove { }
    }
}

public sealed record PlaylistSummary(
    long Id, string Name, int Count, string ArtworkUrl, bool Auto = false);

/// <summary>
/// EntryId is separate from the track so the same track can appear more than once in a playlist.
/// </summary>
public sealed record PlaylistEntry(long EntryId, CatalogTrack Track);

public sealed record Playlist(long Id, string Name, IReadOnlyList<PlaylistEntry> Entries)
{
    /// The bare tracks, in play order.
    [JsonIgnore]
    public IReadOnlyList<CatalogTrack> Tracks => Entries.Select(e => e.Track).ToList();
}

public sealed record LibraryAdd(
    CatalogTrack Track, string? ArtistName, string? ArtistSourceId,
    string? ArtistImageUrl, string? Genre);

/// <summary>
/// NewArtist tells whether ArtistId was created by this add rather than matched to an existing
/// artist.
/// </summary>
public sealed record LibraryAddResult(bool Added, long ArtistId, bool NewArtist);

/// <summary>
/// One row of the play history, newest first in the history view; Auto marks an autoplay pick.
/// </summary>
public sealed record HistoryEntry(long Id, CatalogTrack Track, bool Auto, string AddedBy, DateTimeOffset PlayedUtc);
