using TorreNex.Host.Account;
using TorreNex.Host.Panel;
using TorreNex.Host.Player;

namespace TorreNex.Host.Catalog;

/// <summary>
/// The local library API: artists, their tracks and the
/// playlists. This is what the Library tab reads — works with no
/// service signed in.
/// </summary>
public static class LibraryEndpoints
{
    /// <summary>A track as it rides to the server for save/play —
    /// everything the catalog must store to draw and play it later.</summary>
    public sealed record TrackBody(string Source, string TrackId, string Kind, string Title,
                                   string Artist, string? Album, string? ArtworkUrl);

    /// <summary>Save a song (idempotent): artist tile on first save,
    /// track within it (toast signals the new tile).</summary>
    public sealed record LibraryAddRequest(TrackBody Track, string ArtistName,
                                           string ArtistSourceId, string ArtistImageUrl, string Genre);

    /// <summary>Add to a playlist; PlaylistName creates a new one if
    /// PlaylistId is null/unknown.</summary>
    public sealed record PlaylistAddRequest(long? PlaylistId, string? PlaylistName, TrackBody Track);

    /// <summary>Edit an artist tile by hand — cover picture (an https
    /// address), display name, genre.</summary>
    public sealed record ArtistEditRequest(string Name, string Genre, string ImageUrl);

    /// <summary>Identifies a track INSIDE the library the way the UI
    /// already does: source + that service's ID.</summary>
    public sealed record TrackRef(string Source, string TrackId);

    /// <summary>Edit a song by hand — its service, track ID and display fields,
    /// and optionally which artist tile it belongs to.
    /// Pro-only: free users can clean up their library, not hand-edit it.</summary>
    public sealed record TrackEditRequest(TrackRef Current, TrackBody Track, long ArtistId);

    /// <summary>Queue a playlist, optionally playing it right away and/or
    /// shuffling it first.</summary>
    public sealed record PlaylistQueueRequest(bool PlayNow, bool Shuffle);

    public static void MapLibraryEndpoints(this WebApplication app)
    {
        // Every route in this group inherits the LocalOrScreen restriction, including the cover
        // image routes mapped onto it below.
        var g = app.MapGroup("/api").LocalOrScreen();

        // ---- Library -------------------------------------

        /// <summary>Save a song.</summary>
        g.MapPost("/library/add", AddToLibrary);

        /// <summary>Edit an artist tile by hand — cover picture
        /// (https), display name, genre. Free feature: tidying your own
        /// library is never paywalled.</summary>
        g.MapPut("/library/artists/{id:long}", (long id, ArtistEditRequest r, CatalogStore store) =>
        {
            var name = Clip(r.Name, 120);
            var genre = Clip(r.Genre, 60);
            var imageUrl = Clip(r.ImageUrl, 1000);
            // The checks run on the clipped values, so whitespace-only fields become "" and are
            // rejected here.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(genre) || string.IsNullOrEmpty(imageUrl))
                return Results.BadRequest(new { error = "Name, genre and cover picture are all required." });
            // A picture must be an absolute https address or a local cover path; the scheme is
            // case-insensitive but the local prefix is case-sensitive.
            if (!imageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !imageUrl.StartsWith("/media/covers/", StringComparison.Ordinal))
                return Results.BadRequest(new { error = "Unsupported picture address." });
            return store.UpdateArtist(id, name, genre, imageUrl) ? Results.NoContent() : Results.NotFound();
        });

        g.MapDelete("/library/artists/{id:long}",
            (long id, CatalogStore store) => store.DeleteArtist(id) ? Results.NoContent() : Results.NotFound());

        /// <summary>Edit a song by hand — service, track ID, title, artist name,
        /// artwork, kind, album, and which artist tile it's filed under.
        /// Pro-only: free users can clean up their library (repair/remove)
        /// but not hand-edit it.</summary>
        g.MapPut("/library/tracks", (TrackEditRequest r, CatalogStore store, IEntitlements entitlements) =>
        {
            // Checked before parsing, so a non-Pro caller learns nothing about the validity of its
            // payload.
            if (!entitlements.Has(ProFeature.EditSongs))
                return Results.Json(new { error = "Edit song is a torreNex Pro feature." }, statusCode: 403);
            var track = ToTrack(r.Track);
            if (track is null)
                return Results.BadRequest(new { error = "Title, artist, service and track ID are required." });
            // Only the lookup key is lowercased here; r.Current isn't null-checked, so a body
            // without it fails before reaching the store.
            return store.UpdateTrack(r.Current.Source.ToLowerInvariant(), r.Current.TrackId, track, r.ArtistId) switch
            {
                CatalogStore.TrackEditResult.Saved => Results.NoContent(),
                CatalogStore.TrackEditResult.NoSuchArtist => Results.BadRequest(new { error = "That artist tile no longer exists." }),
                CatalogStore.TrackEditResult.DuplicateId => Results.Conflict(new { error = "Another song in your jukebox already has that service and track ID." }),
                _ => Results.NotFound(new { error = "That song is no longer in your jukebox." }),
            };
        });

        /// <summary>Remove one song.</summary>
        g.MapPost("/library/tracks/delete",
            (TrackRef r, CatalogStore store) => store.DeleteTrack(r.Source.ToLowerInvariant(), r.TrackId)
                ? Results.NoContent() : Results.NotFound());

        CoverImages.MapCoverImages(app, g);

        // History is capped at 300 entries.
        g.MapGet("/library/history",
            (CatalogStore store) => store.History(300));

        /// <summary>Library Repair: check the saved
        /// songs against Apple Music and report the result; 503 when
        /// the check couldn't be made.</summary>
        g.MapPost("/library/repair", async (LibraryRepair repair, CancellationToken ct) =>
        {
            // A null report means the check couldn't be made, which is reported as 503 rather than
            // an empty result.
            var report = await repair.CheckLibraryAsync(ct);
            return report is null
                ? Results.Json(new { error = "Couldn't reach Apple Music to check. Try again in a moment." }, statusCode: 503)
                : Results.Ok(report);
        });

        // ---- Playlists -----------------------------------

        g.MapGet("/playlists", (CatalogStore store) => store.Playlists());

        g.MapGet("/playlists/{id:long}", (long id, CatalogStore store) =>
            store.GetPlaylist(id) is { } p ? Results.Ok(p) : Results.NotFound());

        /// <summary>Add a song to a playlist, creating the playlist
        /// under PlaylistName if no existing one is picked — single
        /// round trip for the "create new" path. Pro: this is how you
        /// edit/build a playlist at all, so it's the whole paid path
        /// (ProFeature.CrossServicePlaylists).</summary>
        g.MapPost("/playlists/add", AddToPlaylist);

        /// <summary>Queue a playlist (optionally play it right away or
        /// shuffle it first), credited to the kiosk.</summary>
        g.MapPost("/playlists/{id:long}/queue", (long id, PlaylistQueueRequest r, CatalogStore store, PlayerService player) =>
            QueuePlaylist(id, r, store, player, "kiosk"));

        /// <summary>Remove one song from a playlist (Pro).</summary>
        g.MapDelete("/playlists/{id:long}/entries/{entryId:long}",
            (long id, long entryId, CatalogStore store, IEntitlements entitlements) =>
                !entitlements.Has(ProFeature.CrossServicePlaylists)
                    ? Results.Json(new { error = "Editing playlists is a torreNex Pro feature." }, statusCode: 403)
                    : store.RemoveFromPlaylist(id, entryId) ? Results.NoContent() : Results.NotFound());

        // Deleting a whole playlist is gated the same way as removing one entry.
        g.MapDelete("/playlists/{id:long}", (long id, CatalogStore store, IEntitlements entitlements) =>
            !entitlements.Has(ProFeature.CrossServicePlaylists)
                ? Results.Json(new { error = "Editing playlists is a torreNex Pro feature." }, statusCode: 403)
                : store.DeletePlaylist(id) ? Results.NoContent() : Results.NotFound());
    }

    /// <summary>Save a song — the logic behind POST /api/library/add,
    /// pulled out so other callers can share it.</summary>
    internal static IResult AddToLibrary(LibraryAddRequest r, CatalogStore store)
    {
        var track = ToTrack(r.Track);
        // Artist name and genre must be non-blank, but source ID and image may be blank, and go on
        // as none: a blank source ID would otherwise match every card saved without one, and a new
        // card without a picture borrows the track's artwork.
        if (track is null || string.IsNullOrWhiteSpace(r.ArtistName) || string.IsNullOrWhiteSpace(r.Genre))
            return Results.BadRequest(new { error = "Incomplete song details." });
        var result = store.AddToLibrary(new LibraryAdd(track, Clip(r.ArtistName, 300),
            NullIfEmpty(Clip(r.ArtistSourceId, 100)), NullIfEmpty(Clip(r.ArtistImageUrl, 1000)), Clip(r.Genre, 60)));
        // Saving the same song twice still returns 200; "added" tells the caller whether anything
        // new was stored.
        return Results.Ok(new { added = result.Added, artistId = result.ArtistId, newArtist = result.NewArtist });
    }

    /// <summary>Add a song to a playlist — the logic behind
    /// POST /api/playlists/add, pulled out so other callers can share it.</summary>
    internal static IResult AddToPlaylist(PlaylistAddRequest r, CatalogStore store, IEntitlements entitlements)
    {
        // The entitlement check comes before validation, so free users get 403 even for malformed
        // bodies.
        if (!entitlements.Has(ProFeature.CrossServicePlaylists))
            return Results.Json(new { error = "Playlists are a torreNex Pro feature." }, statusCode: 403);
        var track = ToTrack(r.Track);
        if (track is null)
            return Results.BadRequest(new { error = "Incomplete song details." });
        long playlistId;
        // An ID of zero, a negative ID or one that no longer resolves falls through to the name
        // path, so a stale pick with a name still lands somewhere. With no usable name it is
        // rejected.
        if (r.PlaylistId is { } existing && existing > 0 && store.GetPlaylist(existing) is not null)
            playlistId = existing;
        else if (!string.IsNullOrWhiteSpace(r.PlaylistName))
            playlistId = store.EnsurePlaylist(Clip(r.PlaylistName, 80)!);
        else
            return Results.BadRequest(new { error = "Pick a playlist or name a new one." });
        var added = store.AddToPlaylist(playlistId, track);
        return Results.Ok(new { added, playlistId });
    }

    /// <summary>Queue a playlist — resolve every
    /// (CatalogTrack, PlayerArtist) pair <see cref="PlaylistItems"/> knows
    /// about, optionally shuffle them, then hand them all to
    /// <see cref="PlayerService.AddList"/>.</summary>
    internal static IResult QueuePlaylist(long id, PlaylistQueueRequest r, CatalogStore store,
        PlayerService player, string addedBy)
    {
        var p = store.GetPlaylist(id);
        if (p is null) return Results.NotFound();
        var items = PlaylistItems(p, store);
        // Sorting by a random key shuffles the copy only; the stored playlist order is untouched.
        if (r.Shuffle) items = items.OrderBy(_ => Random.Shared.Next()).ToList();
        return Results.Ok(new { queued = player.AddList(items, addedBy, r.PlayNow) });
    }

    /// <summary>Every (CatalogTrack, PlayerArtist) pair a playlist
    /// contains, resolved against the live catalog (genre/image/name off
    /// the artist tile that holds the track); a track no tile holds gets
    /// an artist built from its own name and artwork.</summary>
    internal static List<(CatalogTrack, PlayerArtist)> PlaylistItems(Playlist p, ICatalogSource catalog)
    {
        // Several tiles may hold the same (source, track ID); GroupBy keeps the first tile's
        // artist so ToDictionary never throws on a duplicate key. A null catalog load gives an
        // empty map, and every track then falls back below.
        var tiles = (catalog.Load()?.Artists ?? [])
            .SelectMany(a => a.Tracks.Select(t => (Key: (t.Source, t.TrackId),
                Artist: new PlayerArtist(a.Id, a.Name, a.Genre, a.ImageUrl))))
            .GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.First().Artist);
        // The fallback artist has ID 0 and an empty genre, so anything keyed on artist ID sees 0
        // for tracks no tile holds.
        return p.Tracks.Select(t => (t, tiles.TryGetValue((t.Source, t.TrackId), out var a)
            ? a : new PlayerArtist(0, t.Artist, "", t.ArtworkUrl))).ToList();
    }

    /// <summary>Parse+validate one song payload (shared by the save,
    /// playlist and edit endpoints). Source/TrackId come straight from
    /// Apple/Spotify, so no slugify happens here.</summary>
    private static CatalogTrack? ToTrack(TrackBody? b)
    {
        // Source is matched case-insensitively but stored lowercased below, and the delete and
        // edit lookups lowercase too, so "Apple" and "apple" address the same song. TrackId is
        // length-checked before trimming, so padding counts toward the 100.
        if (b is null || b.Source?.ToLowerInvariant() is not ("apple" or "spotify") ||
            string.IsNullOrWhiteSpace(b.TrackId) || b.TrackId.Length > 100 ||
            string.IsNullOrWhiteSpace(b.Title) || string.IsNullOrWhiteSpace(b.Artist))
            return null;
        // Any kind other than exactly "video" is stored as "song", including null or "Video".
        // Title and artist can't be null here because the whitespace checks above rejected that.
        return new CatalogTrack(b.Source.ToLowerInvariant(), b.TrackId.Trim(),
            b.Kind == "video" ? "video" : "song", Clip(b.Title, 300)!, Clip(b.Artist, 300)!,
            Clip(b.Album, 300) ?? "", Clip(b.ArtworkUrl, 1000) ?? "");
    }

    /// <summary>
    /// Trims before cutting, so whitespace-only input comes back as "" rather than null; null
    /// passes through. Example: "  Abba  " with max 3 gives "Abb".
    /// </summary>
    private static string? Clip(string? s, int max) => s?.Trim() is { } t
        ? (t.Length <= max ? t : t[..max]) : null;

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
