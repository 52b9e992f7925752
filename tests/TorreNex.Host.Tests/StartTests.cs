/*
 * Starts whole hosts to check start-up behaviour: the one-time import of a v1 database, refusing a
 * second copy on the same kiosk port, the Spotify client id setting, and which endpoints a caller
 * other than this PC may reach. V1Database builds the v1 file, and its path reaches the host
 * through the V1:DatabasePath setting before the first request is made.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using TorreNex.Host.Settings;

namespace TorreNex.Host.Tests;

public class StartTests
{
    [Fact]
    public async Task The_first_start_imports_torreNex_v1()
    {
        // Without a v1 database the development listing answers 503, which is the baseline for the
        // import case below.
        using (var noV1 = new Jukebox())
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await noV1.Kiosk.GetAsync("/api/dev/v1-tracks")).StatusCode);
        var v1 = V1Database.Create(Directory.CreateTempSubdirectory().FullName);
        using var jukebox = new Jukebox(settings: [("V1:DatabasePath", v1)]);

        var catalog = await jukebox.Json("/api/catalog");
        Assert.Equal(["Christmas", "Pop"], catalog["genres"]!.AsArray().Select(g => g!.GetValue<string>()));
        var abba = catalog["artists"]![0]!;
        // ABBA keeps id 7 after the import, and its tracks come back in the order SOS then
        // Waterloo, each with its kind.
        Assert.Equal(("ABBA", 7L), (abba["name"]!.GetValue<string>(), abba["id"]!.GetValue<long>()));
        Assert.Equal([("SOS", "video"), ("Waterloo", "song")], abba["tracks"]!.AsArray()
            .Select(t => (t!["title"]!.GetValue<string>(), t["kind"]!.GetValue<string>())));

        // Top 100 from v1's counts, most played first, with no Christmas songs; then the playlist.
        var playlists = (await jukebox.Json("/api/playlists")).AsArray();
        Assert.Equal(["Top 100", "Friday"], playlists.Select(p => p!["name"]!.GetValue<string>()));
        // Top 100 is fetched at id -1, and its entries put track 101 ahead of 100.
        var top = (await jukebox.Json("/api/playlists/-1"))["entries"]!.AsArray();
        Assert.Equal(["101", "100"], top.Select(e => e!["track"]!["trackId"]!.GetValue<string>()));
        // The imported playlist's id is read from the list rather than assumed.
        var friday = (await jukebox.Json($"/api/playlists/{playlists[1]!["id"]}"))["entries"]!.AsArray();
        Assert.Equal(["SOS", "Waterloo"], friday.Select(e => e!["track"]!["title"]!.GetValue<string>()));

        // The Spotify client id, the Sonos switch and input name, and the background colour are
        // all expected to be taken from the v1 settings, with HostSettings read from the host
        // through Get.
        Assert.Equal("abcdef0123456789abcdef0123456789", (await jukebox.Json("/api/config"))["spotifyClientId"]!.GetValue<string>());
        var settings = jukebox.Get<HostSettings>();
        Assert.True(settings.SonosEnabled);
        Assert.Equal("Living Room", settings.SonosInput.Name);
        Assert.Equal("#112233", (await jukebox.Json("/api/appearance/v1"))["bgColor1"]!.GetValue<string>());

        // Development builds list v1's rows as they are.
        var rows = (await jukebox.Json("/api/dev/v1-tracks")).AsArray();
        // Each row names the list it came from, so a playlist row reads Playlist: Friday.
        Assert.Contains(rows, r => r!["list"]!.GetValue<string>() == "Playlist: Friday" && r["trackId"]!.GetValue<string>() == "100");
    }

    [Fact]
    public async Task A_second_copy_on_the_same_kiosk_port_refuses_to_start()
    {
        using var first = new Jukebox();
        // Started again as the exe is, on the same kiosk port and a guest port of its own.
        var guestPort = Jukebox.FreePort();
        // Guest__Port maps to the Guest:Port setting, so only the kiosk port clashes with the
        // running host; the entry point is then invoked in-process with --no-window.
        Environment.SetEnvironmentVariable("Guest__Port", guestPort.ToString());
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "Development");
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured through a synchronized writer, and it is restored in finally
        // together with DOTNET_ENVIRONMENT.
        Console.SetOut(TextWriter.Synchronized(output));
        try { typeof(Program).Assembly.EntryPoint!.Invoke(null, [new[] { "--no-window" }]); }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", null);
        }

        // The second copy prints its refusal, nothing listens on its guest port, and the first
        // host keeps serving.
        Assert.Contains("torreNex is already running on this PC", output.ToString());
        Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", guestPort));
        Assert.Equal(HttpStatusCode.OK, (await first.Kiosk.GetAsync("/api/catalog")).StatusCode);
    }

    [Fact]
    public async Task The_spotify_client_id_is_set_cleared_and_checked()
    {
        using var jukebox = new Jukebox(settings: [("Clients:SpotifyClientId", "fromconfig"), ("Clients:TidalClientId", "tidal-1")]);
        // A value that is not 32 hex characters gets 400, while surrounding spaces are trimmed and
        // uppercase is lowered before saving, as the next assert shows.
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Post("/api/settings/spotify-client", new { clientId = "not-an-id" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Post("/api/settings/spotify-client", new { clientId = " 0123456789ABCDEF0123456789ABCDEF " })).StatusCode);
        var config = await jukebox.Json("/api/config");
        // spotifyClientIdSet is true because the id came from the setting, and the Tidal id passes
        // through from configuration unchanged.
        Assert.Equal(("0123456789abcdef0123456789abcdef", true, "tidal-1"), (config["spotifyClientId"]!.GetValue<string>(),
            config["spotifyClientIdSet"]!.GetValue<bool>(), config["tidalClientId"]!.GetValue<string>()));

        // Blank clears it, back to the configured one.
        await jukebox.Post("/api/settings/spotify-client", new { clientId = " " });
        Assert.Equal("fromconfig", (await jukebox.Json("/api/config"))["spotifyClientId"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_caller_that_is_not_this_PC_is_kept_out_of_the_panel()
    {
        using var jukebox = new Jukebox(stranger: true);
        // The stranger may still read the catalog, but settings, kiosk close, TV unlock and
        // Spotify status all answer 403, the last with an error body.
        Assert.Equal(HttpStatusCode.OK, (await jukebox.Kiosk.GetAsync("/api/catalog")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/settings/spotify-client", new { clientId = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/kiosk/close")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/tv/unlock")).StatusCode);
        var refused = await jukebox.Kiosk.GetAsync("/api/spotify/status");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.NotNull((await refused.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["error"]);

        // Pairing a screen is open to it, and refused because the remote (and so screens) is Pro.
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/panel/pair", new { code = "ABCDEFGHJK", name = "Lobby TV" })).StatusCode);
    }
}
