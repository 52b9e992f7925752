/*
 * Runs end-to-end queue scenarios through the kiosk client of a live host: adding by id, by artist
 * and by full track data, then moving, removing, skipping, shuffling, seeking and autoplay. State
 * is read back from /api/player after each step. The first test points two hosts at one data
 * directory to show what survives a restart. The others cover a failed track and the server-sent
 * event stream.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace TorreNex.Host.Tests;

public class PlayerTests
{
    private static async Task<JsonNode> State(Jukebox j) => await j.Json("/api/player");

    /// <summary>
    /// Returns the titles of the queued entries in order, without the current track.
    /// </summary>
    private static string[] Titles(JsonNode state) =>
        [.. state["queue"]!.AsArray().Select(e => e!["track"]!["title"]!.GetValue<string>())];

    [Fact]
    public async Task The_shared_queue_is_driven_from_the_kiosk_and_survives_a_restart()
    {
        // One data directory is shared by both hosts, so the second reads what the first stored.
        var data = Directory.CreateTempSubdirectory().FullName;
        JsonNode state;
        using (var jukebox = new Jukebox(data))
        {
            await jukebox.AddSong("1", "Dreams", "Fleetwood Mac");
            await jukebox.AddSong("2", "Landslide", "Fleetwood Mac");
            await jukebox.AddSong("3", "Hyperballad", "Björk", "Electronic");
            // Takes the second artist in the catalog listing; the queue assertion below shows it
            // is the one with songs "1" and "2".
            var artistId = (await jukebox.Json("/api/catalog"))["artists"]![1]!["id"]!.GetValue<long>();

            // With nothing playing, even an add with mode "end" starts the song as the current
            // track.
            Assert.Equal(HttpStatusCode.OK, (await jukebox.Post("/api/player/add", new { source = "apple", trackId = "3", mode = "end" })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Post("/api/player/add", new { source = "apple", trackId = "9" })).StatusCode);
            await jukebox.Post("/api/player/add-artist", new { artistId });
            // A track not in the library can be queued from full metadata; mode "next" puts it at
            // the head of the queue.
            await jukebox.Post("/api/player/add-track", new { source = "spotify", trackId = "sp1", kind = "song", title = "Cloudbusting", artist = "Kate Bush", album = "Hounds of Love", mode = "next" });
            // An unknown source is a bad request.
            Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Post("/api/player/add-track", new { source = "tidal", trackId = "x", title = "t", artist = "a" })).StatusCode);
            state = await State(jukebox);
            Assert.Equal("Hyperballad", state["current"]!["track"]!["title"]!.GetValue<string>());
            Assert.Equal(["Cloudbusting", "Dreams", "Landslide"], Titles(state));

            var dreams = state["queue"]![1]!["key"]!.GetValue<long>();
            // Moving by 5 in a three-entry queue stops at the end.
            await jukebox.Post("/api/player/move", new { key = dreams, by = 5 });
            Assert.Equal(["Cloudbusting", "Landslide", "Dreams"], Titles(await State(jukebox)));
            await jukebox.Post("/api/player/remove", new { key = dreams });
            // Removing the same entry a second time is a 404.
            Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Post("/api/player/remove", new { key = dreams })).StatusCode);
            await jukebox.Post("/api/player/next");
            await jukebox.Post("/api/player/playing", new { playing = false });
            // A volume of 1.5 is clamped to 1.0.
            await jukebox.Post("/api/player/volume", new { volume = 1.5 });
            await jukebox.Post("/api/player/add", new { source = "apple", trackId = "1" });
            await jukebox.Post("/api/player/add", new { source = "apple", trackId = "3" });
            await jukebox.Post("/api/player/shuffle");
            state = await State(jukebox);
            // Shuffle order is random, so the titles are compared after sorting.
            Assert.Equal(["Dreams", "Hyperballad", "Landslide"], Titles(state).Order());
            Assert.Equal(("Cloudbusting", false, 1.0), (state["current"]!["track"]!["title"]!.GetValue<string>(),
                state["playing"]!.GetValue<bool>(), state["volume"]!.GetValue<double>()));

            // Seeking needs a duration from the output window first.
            Assert.Equal(HttpStatusCode.Conflict, (await jukebox.Post("/api/player/seek", new { position = 10 })).StatusCode);
            var key = state["current"]!["key"]!.GetValue<long>();
            await jukebox.Post("/api/player/output/claim", new { outputId = "tv" });
            // After "tv" claims the output, a heartbeat from "kiosk" is answered with false.
            Assert.Contains("false", await (await jukebox.Post("/api/player/output/heartbeat", new { outputId = "kiosk" })).Content.ReadAsStringAsync());
            await jukebox.Post("/api/player/progress", new { key, position = 5, duration = 200, outputId = "tv" });
            Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Post("/api/player/seek", new { position = 500 })).StatusCode);
            // A seek to 500 s on a 200 s track is clamped to 199, one second before the end.
            Assert.Equal(199, (await State(jukebox))["seek"]!["position"]!.GetValue<double>());

            // Autoplay is Pro: switching it on is kept but picks nothing.
            await jukebox.Post("/api/player/autoplay", new { on = true, genres = new[] { "Rock", "Rock" } });
            state = await State(jukebox);
            Assert.Equal((true, false), (state["autoplay"]!.GetValue<bool>(), state["autoplayAllowed"]!.GetValue<bool>()));
            Assert.Equal(["Rock"], state["autoplayGenres"]!.AsArray().Select(g => g!.GetValue<string>()));
            await jukebox.Post("/api/player/ended", new { key, outputId = "tv" });
            // The waiting titles come from the state read before "ended", so the first of them
            // must now be current.
            var waiting = Titles(state);
            state = await State(jukebox);
            Assert.Equal(waiting[0], state["current"]!["track"]!["title"]!.GetValue<string>());
            Assert.Equal(waiting[1..], Titles(state));
        }

        using var restarted = new Jukebox(data);
        var again = await State(restarted);
        // After the restart the current track and the queue are the same, but playback is paused.
        Assert.Equal((state["current"]!["track"]!["title"]!.GetValue<string>(), false),
            (again["current"]!["track"]!["title"]!.GetValue<string>(), again["playing"]!.GetValue<bool>()));
        Assert.Equal(Titles(state), Titles(again));
        await restarted.Post("/api/player/clear");
        Assert.Empty(Titles(await State(restarted)));
    }

    [Fact]
    public async Task A_failed_track_is_shown_and_paused_and_a_queued_pick_plays_now()
    {
        using var jukebox = new Jukebox();
        await jukebox.AddSong("1", "Dreams", "Fleetwood Mac");
        await jukebox.AddSong("2", "Landslide", "Fleetwood Mac");
        await jukebox.Post("/api/player/add", new { source = "apple", trackId = "1" });
        await jukebox.Post("/api/player/add", new { source = "apple", trackId = "2" });
        await jukebox.Post("/api/player/output/claim", new { outputId = "tv" });
        var state = await State(jukebox);
        var key = state["current"]!["key"]!.GetValue<long>();

        // A failure report from the claimed output records the message and pauses playback.
        await jukebox.Post("/api/player/failed", new { key, message = "DRM says no", outputId = "tv" });
        state = await State(jukebox);
        Assert.Equal(("DRM says no", false), (state["lastError"]!["message"]!.GetValue<string>(), state["playing"]!.GetValue<bool>()));

        var queued = state["queue"]![0]!["key"]!.GetValue<long>();
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Post("/api/player/play-queued", new { key = queued })).StatusCode);
        // Playing a queued entry removes it from the queue, so a second request for it is a 404.
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Post("/api/player/play-queued", new { key = queued })).StatusCode);
        Assert.Equal("Landslide", (await State(jukebox))["current"]!["track"]!["title"]!.GetValue<string>());
    }

    [Fact]
    public async Task The_event_stream_sends_each_new_state()
    {
        using var jukebox = new Jukebox();
        await jukebox.AddSong("1", "Dreams", "Fleetwood Mac");
        // The event stream sends one "data:" line per state.
        using var stream = new StreamReader(await jukebox.Kiosk.GetStreamAsync("/api/player/events"));
        Assert.StartsWith("data: {", await stream.ReadLineAsync());
        // Skips the blank line that ends the first frame, so the next read is the frame sent after
        // the add.
        await stream.ReadLineAsync();
        await jukebox.Post("/api/player/add", new { source = "apple", trackId = "1" });
        var frame = await stream.ReadLineAsync();
        Assert.Contains("\"title\":\"Dreams\"", frame);
    }
}
