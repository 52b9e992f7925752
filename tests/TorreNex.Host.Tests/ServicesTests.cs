/*
 * Drives the host's HTTP API through the Jukebox test host to check the Apple Music and Spotify
 * paths: who may get a token, what signing in and out changes, how library repair and playback
 * recover when a song is gone, and which settings survive a restart. The restart tests share one
 * pattern. They create a temp directory and run one Jukebox over it inside a using block, so that
 * host is disposed first. A second Jukebox on the same directory then reads the saved state back.
 * Within each test the order of requests matters, since every step builds on what earlier ones
 * left behind.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace TorreNex.Host.Tests;

/// <summary>Apple Music and Spotify, reached through the stand-ins.</summary>
public class ServicesTests
{
    [Fact]
    public async Task Apple_music_needs_a_signed_in_account_and_its_switch_is_kept()
    {
        // The data directory is created outside the using block so the restarted host at the end
        // reads what the first one wrote.
        var data = Directory.CreateTempSubdirectory().FullName;
        using (var jukebox = new Jukebox(data))
        {
            // Before any sign-in the developer token is refused with 503 and an error mentioning
            // Sign in, and the connection reports itself unavailable.
            var refused = await jukebox.Kiosk.GetAsync("/api/apple/developer-token");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
            Assert.Contains("Sign in", (await refused.Content.ReadFromJsonAsync<JsonNode>())!["error"]!.GetValue<string>());
            Assert.False((await jukebox.Json("/api/apple/connection"))["available"]!.GetValue<bool>());

            await jukebox.SignIn("apple@example.com");
            var token = (await jukebox.Json("/api/apple/developer-token"))["token"]!.GetValue<string>();
            Assert.False(string.IsNullOrEmpty(token));
            // A second request returns the same token, so the token is reused rather than minted
            // on each call.
            Assert.Equal(token, (await jukebox.Json("/api/apple/developer-token"))["token"]!.GetValue<string>());

            // Logging out takes Apple away again: the token and library repair both go back to
            // 503, and signing in once more brings the token back.
            await jukebox.Post("/api/account/logout");
            var signedOut = await jukebox.Kiosk.GetAsync("/api/apple/developer-token");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, signedOut.StatusCode);
            Assert.Contains("Sign in", (await signedOut.Content.ReadFromJsonAsync<JsonNode>())!["error"]!.GetValue<string>());
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await jukebox.Post("/api/library/repair")).StatusCode);
            await jukebox.SignIn("apple@example.com");
            Assert.False(string.IsNullOrEmpty((await jukebox.Json("/api/apple/developer-token"))["token"]!.GetValue<string>()));

            // Turning the switch on while signed in must echo both inUse and available as true.
            var view = await (await jukebox.Kiosk.PutAsJsonAsync("/api/apple/connection", new { inUse = true })).Content.ReadFromJsonAsync<JsonNode>();
            Assert.Equal((true, true), (view!["inUse"]!.GetValue<bool>(), view["available"]!.GetValue<bool>()));
        }
        // The first host is already disposed, so a true inUse here shows the switch was stored in
        // the data directory and not only held in memory.
        using var restarted = new Jukebox(data);
        Assert.True((await restarted.Json("/api/apple/connection"))["inUse"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Library_repair_moves_songs_apple_reissued()
    {
        using var jukebox = new Jukebox();
        await jukebox.AddSong("1120000002", "Bohemian Rhapsody", "Queen");
        await jukebox.AddSong("1120000007", "Hey Jude", "The Beatles");
        await jukebox.AddSong("1710000001", "Dancing Queen", "ABBA");
        // Repair needs a signed-in account and answers 503 without one, even with songs in the
        // library.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await jukebox.Post("/api/library/repair")).StatusCode);

        await jukebox.SignIn("repair@example.com");
        // The report counts all three songs, lists one under repaired with its new id and one
        // under notFound by title, and the third needs no change.
        var report = await (await jukebox.Post("/api/library/repair")).Content.ReadFromJsonAsync<JsonNode>();
        Assert.Equal(3, report!["checked"]!.GetValue<int>());
        Assert.Equal("1710000002", report["repaired"]!.AsArray().Single()!["newId"]!.GetValue<string>());
        Assert.Equal("Hey Jude", report["notFound"]!.AsArray().Single()!["title"]!.GetValue<string>());
        var ids = (await jukebox.Json("/api/catalog"))["artists"]!.AsArray()
            .SelectMany(a => a!["tracks"]!.AsArray()).Select(t => t!["trackId"]!.GetValue<string>());
        // Traced from the asserts: the song added as 1120000002 is replaced by 1710000002, Hey
        // Jude stays as 1120000007 although it was not found, and 1710000001 is untouched.
        Assert.Equal(["1120000007", "1710000001", "1710000002"], ids.Order());
    }

    [Fact]
    public async Task An_unavailable_song_is_repaired_or_skipped_and_artists_get_pictures()
    {
        using var jukebox = new Jukebox();
        await jukebox.SignIn("player@example.com");
        await jukebox.AddSong("1120000004", "Rolling in the Deep", "Adele");
        await jukebox.AddSong("1120000007", "Hey Jude", "The Beatles");
        // The tv output is claimed first, so the failure reports below can name it as their
        // outputId.
        await jukebox.Post("/api/player/output/claim", new { outputId = "tv" });
        await jukebox.Post("/api/player/add", new { source = "apple", trackId = "1120000004" });
        await jukebox.Post("/api/player/add", new { source = "apple", trackId = "1120000007" });
        // The Spotify track is queued last, with its own title, artist and artwork, so it is what
        // plays once both Apple songs have failed.
        await jukebox.Post("/api/player/add-track", new { source = "spotify", trackId = "sp1", kind = "song", title = "Under Pressure", artist = "Queen, David Bowie", artworkUrl = "https://art/sp1" });

        // The key picks out the current queue entry, and the failure below is reported against it.
        var key = (await jukebox.Json("/api/player"))["current"]!["key"]!.GetValue<long>();
        // Reported as unavailable, the first song is expected to be swapped for another copy of
        // itself: Until polls the player until the current trackId is 1710000004, and the title is
        // still the same.
        await jukebox.Post("/api/player/failed", new { key, message = "gone", outputId = "tv", unavailable = true });
        var state = await Jukebox.Until(() => jukebox.Json("/api/player"), s => s["current"]!["track"]!["trackId"]!.GetValue<string>() == "1710000004");
        Assert.Equal("Rolling in the Deep", state["current"]!["track"]!["title"]!.GetValue<string>());

        await jukebox.Post("/api/player/next");
        key = (await jukebox.Json("/api/player"))["current"]!["key"]!.GetValue<long>();
        // The second song gets no replacement, so the player moves on to the Spotify track and
        // lastError explains that the song isn't on Apple Music any more.
        await jukebox.Post("/api/player/failed", new { key, message = "gone", outputId = "tv", unavailable = true });
        state = await Jukebox.Until(() => jukebox.Json("/api/player"), s => s["current"]!["track"]!["title"]!.GetValue<string>() == "Under Pressure");
        Assert.Contains("isn't on Apple Music any more", state["lastError"]!["message"]!.GetValue<string>());

        // The Spotify song's artist has no card: Apple's picture of the lead artist is filled in.
        state = await Jukebox.Until(() => jukebox.Json("/api/player"), s => s["current"]!["artist"]!["imageUrl"]!.GetValue<string>() != "https://art/sp1");
        // The artist string Queen, David Bowie is reduced to its lead artist, and the filled-in
        // picture URL carries the 600x600 size.
        Assert.Equal("Queen", state["current"]!["artist"]!["name"]!.GetValue<string>());
        Assert.Contains("600x600", state["current"]!["artist"]!["imageUrl"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_spotify_sign_in_is_saved_refreshed_and_read_back_after_a_restart()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        using (var jukebox = new Jukebox(data))
        {
            // Before any token is saved, the status reports not connected.
            Assert.False((await jukebox.Json("/api/spotify/status"))["connected"]!.GetValue<bool>());
            // A blank access token is rejected with 400, while a real one is accepted with 204
            // even though no account is signed in yet.
            Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Kiosk.PutAsJsonAsync("/api/spotify/token", new { accessToken = " ", refreshToken = "r", expiresIn = 3600 })).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Kiosk.PutAsJsonAsync("/api/spotify/token", new { accessToken = "a", refreshToken = "r", expiresIn = 60 })).StatusCode);
            // Spotify plays for a signed-in torreNex account only.
            Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Kiosk.GetAsync("/api/spotify/token")).StatusCode);

            await jukebox.SignIn("spotify@example.com");
            // The id is 32 lowercase hex characters, the form the settings endpoint accepts.
            await jukebox.Post("/api/settings/spotify-client", new { clientId = "0123456789abcdef0123456789abcdef" });
            // Changing the client id drops the grant made for the old one.
            Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Kiosk.GetAsync("/api/spotify/token")).StatusCode);
            // The grant is saved again for the new client with a 60-second lifetime; it is read
            // back as a token other than a, and a second read returns that same token.
            await jukebox.Kiosk.PutAsJsonAsync("/api/spotify/token", new { accessToken = "a", refreshToken = "r", expiresIn = 60 });
            var token = (await jukebox.Json("/api/spotify/token"))["token"]!.GetValue<string>();
            Assert.NotEqual("a", token);
            Assert.Equal(token, (await jukebox.Json("/api/spotify/token"))["token"]!.GetValue<string>());
        }

        // The restarted host still reports connected, so the grant was written to the data
        // directory; deleting it answers 204 and the status drops back to not connected.
        using var restarted = new Jukebox(data);
        Assert.True((await restarted.Json("/api/spotify/status"))["connected"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.NoContent, (await restarted.Kiosk.DeleteAsync("/api/spotify/token")).StatusCode);
        Assert.False((await restarted.Json("/api/spotify/status"))["connected"]!.GetValue<bool>());
    }
}
