/*
 * Drives the library, catalog, history, cover and playlist endpoints through a Jukebox host. Songs
 * are added with AddSong and then read back from /api/catalog. The edit and remove calls check
 * both their validation and which changes a free plan may make. Hand edits to tracks and playlist
 * changes answer 403, while reads, deletes and queueing work. The playlist test fills a playlist
 * through the CatalogStore service directly and then reads it over HTTP.
 */
using System.Net;
using System.Net.Http.Json;
using TorreNex.Host.Catalog;

namespace TorreNex.Host.Tests;

public class LibraryTests
{
    [Fact]
    public async Task A_song_added_to_the_library_is_in_the_catalog()
    {
        using var jukebox = new Jukebox();
        var added = await jukebox.AddSong("1001", "Running Up That Hill", "Kate Bush", "Pop");
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        await jukebox.AddSong("1002", "Hyperballad", "Björk", "Electronic");

        var catalog = await jukebox.Json("/api/catalog");
        // Genres are listed in name order. The artist at index 1 is the one added first, so the
        // catalog does not keep the order in which artists were added.
        Assert.Equal(["Electronic", "Pop"], catalog["genres"]!.AsArray().Select(g => g!.GetValue<string>()));
        var artist = catalog["artists"]![1]!;
        Assert.Equal("Kate Bush", artist["name"]!.GetValue<string>());
        Assert.Equal("1001", artist["tracks"]!.AsArray().Single()!["trackId"]!.GetValue<string>());
        // A card saved without a picture of its own shows the song's artwork.
        Assert.Equal("https://img/1001", artist["imageUrl"]!.GetValue<string>());
    }

    [Fact]
    public async Task Artists_and_songs_are_edited_and_removed_and_hand_edits_stay_Pro()
    {
        using var jukebox = new Jukebox();
        await jukebox.AddSong("1", "Dreams", "Fleetwood Mac");
        await jukebox.AddSong("2", "Landslide", "Fleetwood Mac");
        // Adding a track id that is already in the library answers with Added false and the
        // existing ArtistId, which the test then reuses for the artist edits.
        var again = await (await jukebox.AddSong("1", "Dreams", "Fleetwood Mac")).Content.ReadFromJsonAsync<AddReply>();
        Assert.False(again!.Added);
        // A source other than the supported ones is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.AddSong("3", "Song", "Band", source: "tidal")).StatusCode);

        var id = again.ArtistId;
        // An image URL over plain http is refused with 400. A local /media/covers path is accepted
        // with 204, even though the name has a trailing space.
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Kiosk.PutAsJsonAsync($"/api/library/artists/{id}",
            new { name = "Fleetwood Mac", genre = "Rock", imageUrl = "http://insecure/pic.jpg" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Kiosk.PutAsJsonAsync($"/api/library/artists/{id}",
            new { name = "Fleetwood Mac ", genre = "Soft Rock", imageUrl = "/media/covers/x.jpg" })).StatusCode);
        // After the edit the artist's genre replaces Rock entirely, so Soft Rock is the first
        // genre in the list.
        Assert.Equal("Soft Rock", (await jukebox.Json("/api/catalog"))["genres"]![0]!.GetValue<string>());

        var edit = await jukebox.Kiosk.PutAsJsonAsync("/api/library/tracks", new
        {
            current = new { source = "apple", trackId = "1" },
            track = new { source = "apple", trackId = "1", kind = "song", title = "Dreams (Live)", artist = "Fleetwood Mac" },
            artistId = id,
        });
        // A hand edit of a track is Pro and the host has no licence, so the request is refused
        // with 403 whatever its content.
        Assert.Equal(HttpStatusCode.Forbidden, edit.StatusCode);

        // The first delete uses the source "Apple" and still succeeds, so the source is matched
        // without regard to case. The repeated delete then finds nothing and answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Post("/api/library/tracks/delete", new { source = "Apple", trackId = "1" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Post("/api/library/tracks/delete", new { source = "apple", trackId = "1" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Kiosk.DeleteAsync($"/api/library/artists/{id}")).StatusCode);
        Assert.Empty((await jukebox.Json("/api/catalog"))["artists"]!.AsArray());
    }

    /// <summary>
    /// The shape of the add-song reply, read from JSON.
    /// </summary>
    private sealed record AddReply(bool Added, long ArtistId, bool NewArtist);

    [Fact]
    public async Task Played_songs_are_in_the_history()
    {
        using var jukebox = new Jukebox();
        await jukebox.AddSong("1", "Dreams", "Fleetwood Mac");
        // The "tv" output is claimed before playing, and the progress report names the same output
        // together with the current entry's key.
        await jukebox.Post("/api/player/output/claim", new { outputId = "tv" });
        await jukebox.Post("/api/player/add", new { source = "apple", trackId = "1", mode = "now" });
        var key = (await jukebox.Json("/api/player"))["current"]!["key"]!.GetValue<long>();
        await jukebox.Post("/api/player/progress", new { key, position = 40, duration = 250, outputId = "tv" });

        // The history is read through Until with a non-empty predicate rather than once. The entry
        // shows the kiosk as its adder and is not marked auto.
        var entry = (await Jukebox.Until(() => jukebox.Json("/api/library/history"), h => h.AsArray().Count > 0))[0]!;
        Assert.Equal(("1", "kiosk", false), (entry["track"]!["trackId"]!.GetValue<string>(),
            entry["addedBy"]!.GetValue<string>(), entry["auto"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task An_uploaded_cover_is_served_to_the_guests()
    {
        using var jukebox = new Jukebox();
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var upload = await jukebox.Kiosk.PostAsync("/api/library/covers",
            new ByteArrayContent(png) { Headers = { ContentType = new("image/png") } });
        var url = (await upload.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["url"];
        // The URL's extension follows the uploaded content type, so image/png gives a .png name
        // under /media/covers/.
        Assert.StartsWith("/media/covers/", url);
        Assert.EndsWith(".png", url);

        var served = await jukebox.Guest.GetAsync(url);
        Assert.Equal("image/png", served.Content.Headers.ContentType!.MediaType);
        Assert.Equal(png, await served.Content.ReadAsByteArrayAsync());
        // A path that tries to climb out of the covers folder with an encoded ../ answers 404, and
        // so does a well-formed name that was never uploaded.
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Guest.GetAsync("/media/covers/..%2Fsettings.json")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Guest.GetAsync("/media/covers/" + new string('0', 64) + ".png")).StatusCode);

        // Text without an image content type is refused. So is a body of 5 * 1024 * 1024 + 1 =
        // 5,242,881 bytes, which is one byte over 5 MiB.
        var text = await jukebox.Kiosk.PostAsync("/api/library/covers", new StringContent("hello"));
        Assert.Equal(HttpStatusCode.BadRequest, text.StatusCode);
        var huge = await jukebox.Kiosk.PostAsync("/api/library/covers",
            new ByteArrayContent(new byte[5 * 1024 * 1024 + 1]) { Headers = { ContentType = new("image/jpeg") } });
        Assert.Equal(HttpStatusCode.BadRequest, huge.StatusCode);
    }

    [Fact]
    public async Task Playlists_list_the_top_100_queue_and_stay_Pro_to_edit()
    {
        using var jukebox = new Jukebox();
        await jukebox.AddSong("1", "Dreams", "Fleetwood Mac");
        await jukebox.AddSong("2", "Landslide", "Fleetwood Mac");
        var store = jukebox.Get<CatalogStore>();
        // The name is given with spaces around it and comes back as "Friday", so it is trimmed.
        var id = store.EnsurePlaylist(" Friday ");
        var track = store.Load().Artists[0].Tracks;
        // track[1] is added before track[0], and the entries come back in that same order,
        // Landslide then Dreams.
        store.AddToPlaylist(id, track[1]);
        store.AddToPlaylist(id, track[0]);

        var playlists = await jukebox.Json("/api/playlists");
        Assert.Equal("Friday", playlists[0]!["name"]!.GetValue<string>());
        var entries = (await jukebox.Json($"/api/playlists/{id}"))["entries"]!.AsArray();
        Assert.Equal(["Landslide", "Dreams"], entries.Select(e => e!["track"]!["title"]!.GetValue<string>()));
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Kiosk.GetAsync("/api/playlists/999")).StatusCode);

        // With playNow set and shuffle off, both entries are queued and the first entry of the
        // playlist becomes the current song.
        var queued = await jukebox.Post($"/api/playlists/{id}/queue", new { playNow = true, shuffle = false });
        Assert.Equal(2, (await queued.Content.ReadFromJsonAsync<Dictionary<string, int>>())!["queued"]);
        Assert.Equal("Landslide", (await jukebox.Json("/api/player"))["current"]!["track"]!["title"]!.GetValue<string>());

        // Adding to a playlist, removing an entry and deleting a playlist are all refused with 403
        // on the free plan.
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/playlists/add",
            new { playlistName = "New", track = new { source = "apple", trackId = "1", kind = "song", title = "Dreams", artist = "Fleetwood Mac" } })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Kiosk.DeleteAsync($"/api/playlists/{id}/entries/1")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Kiosk.DeleteAsync($"/api/playlists/{id}")).StatusCode);
    }
}
