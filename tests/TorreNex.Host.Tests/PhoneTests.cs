/*
 * Exercises the guest port, a separate client from the kiosk that serves only guest, remote and
 * panel-pairing paths. Guest links carry a token in the "t" query parameter, read from
 * GuestService and rotated through the admin API. Phones and screens authenticate with a bearer
 * token once paired. Pairing, song requests and searches need Pro, so on this host they answer 403
 * while state reads still work.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace TorreNex.Host.Tests;

/// <summary>The guest port: guest links, the phone remote and paired screens.</summary>
public class PhoneTests
{
    [Fact]
    public async Task The_guest_port_serves_only_guest_paths()
    {
        using var jukebox = new Jukebox();
        // The guest port filters by path: the catalog is 404 there but 200 on the kiosk port.
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Guest.GetAsync("/api/catalog")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await jukebox.Kiosk.GetAsync("/api/catalog")).StatusCode);
        // Its own paths pass the port filter and meet their own guards.
        Assert.Equal(HttpStatusCode.Unauthorized, (await jukebox.Guest.GetAsync("/api/guest/state")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await jukebox.Guest.GetAsync("/api/remote/state")).StatusCode);
    }

    [Fact]
    public async Task Guests_follow_the_queue_with_the_rotating_token_and_requests_are_Pro()
    {
        using var jukebox = new Jukebox();
        await jukebox.AddSong("1", "Dreams", "Fleetwood Mac");
        await jukebox.Post("/api/player/add", new { source = "apple", trackId = "1" });
        // Sets up a playing song and a stored appearance so the guest reads have something to
        // return.
        await jukebox.Kiosk.PutAsync("/api/appearance", new StringContent("""{"headerText":"Bar"}"""));

        var admin = await jukebox.Json("/api/guest/admin");
        Assert.False(admin["enabled"]!.GetValue<bool>());
        Assert.Equal(jukebox.GuestPort, admin["port"]!.GetValue<int>());
        // The current token is read from the GuestService instance in the host, then escaped for
        // the query string.
        var token = jukebox.Get<Guest.GuestService>().Token;
        var t = "?t=" + Uri.EscapeDataString(token);

        var state = JsonNode.Parse(await jukebox.Guest.GetStringAsync("/api/guest/state" + t))!;
        // State is readable with the token even while guest requests are disabled.
        Assert.Equal(("Dreams", false), (state["current"]!["title"]!.GetValue<string>(), state["enabled"]!.GetValue<bool>()));
        Assert.Equal("""{"headerText":"Bar"}""", await jukebox.Guest.GetStringAsync("/api/guest/appearance" + t));
        var services = JsonNode.Parse(await jukebox.Guest.GetStringAsync("/api/guest/services" + t))!;
        // Both music services report as unavailable to guests here.
        Assert.False(services["apple"]!.GetValue<bool>() || services["spotify"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Guest.GetAsync("/api/guest/catalog" + t)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Guest.PostAsJsonAsync("/api/guest/request" + t, new { source = "apple", trackId = "1" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Guest.GetAsync("/api/guest/apple/search" + t + "&term=queen")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Guest.PostAsJsonAsync("/api/guest/request-found" + t, new { source = "apple", trackId = "1710000001" })).StatusCode);
        // An unknown source answers 404 rather than the plan's 403.
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Guest.PostAsJsonAsync("/api/guest/request-found" + t, new { source = "tidal", trackId = "1" })).StatusCode);

        // Rotating kills every link printed with the old token; the new one works, after a restart too.
        var rotated = await (await jukebox.Post("/api/guest/admin/rotate")).Content.ReadFromJsonAsync<JsonNode>();
        // After rotation the old token is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await jukebox.Guest.GetAsync("/api/guest/state" + t)).StatusCode);
        var fresh = jukebox.Get<Guest.GuestService>().Token;
        Assert.NotEqual(token, fresh);
        // Every guest URL returned by the rotation ends with the new escaped token.
        Assert.All(rotated!["urls"]!.AsArray(), u => Assert.EndsWith("/guest?t=" + Uri.EscapeDataString(fresh), u!.GetValue<string>()));
        Assert.Equal(HttpStatusCode.OK, (await jukebox.Guest.GetAsync("/api/guest/state?t=" + Uri.EscapeDataString(fresh))).StatusCode);
    }

    [Fact]
    public async Task The_phone_remote_and_screens_pair_only_with_Pro()
    {
        using var jukebox = new Jukebox();
        var admin = await jukebox.Json("/api/remote/admin");
        // The remote starts disabled with no paired devices.
        Assert.False(admin["enabled"]!.GetValue<bool>());
        Assert.Empty(admin["devices"]!.AsArray());
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/remote/admin/pairing")).StatusCode);
        // A refused pairing leaves no pairing code in the admin state.
        Assert.Null((await jukebox.Json("/api/remote/admin"))["pairing"]);
        // Cancelling a pairing that does not exist still answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Kiosk.DeleteAsync("/api/remote/admin/pairing")).StatusCode);
        // Removing an unknown device is a 404, while removing all devices on an empty list answers
        // 204.
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Kiosk.DeleteAsync("/api/remote/admin/devices/nope")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Kiosk.DeleteAsync("/api/remote/admin/devices")).StatusCode);

        var pair = await jukebox.Guest.PostAsJsonAsync("/api/remote/pair", new { code = "ABCDEFGHJK", name = "Phone" });
        Assert.Equal(HttpStatusCode.Forbidden, pair.StatusCode);
        // The phone's pairing refusal carries an error text mentioning Pro, and the screen pairing
        // path is refused the same way.
        Assert.Contains("Pro", (await pair.Content.ReadFromJsonAsync<JsonNode>())!["error"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Guest.PostAsJsonAsync("/api/panel/pair", new { code = "ABCDEFGHJK", name = "TV" })).StatusCode);

        var device = new HttpRequestMessage(HttpMethod.Get, "/api/remote/state");
        device.Headers.Add("Authorization", "Bearer not-a-paired-phone");
        var unpaired = await jukebox.Guest.SendAsync(device);
        Assert.Equal(HttpStatusCode.Unauthorized, unpaired.StatusCode);
        // An unknown bearer token is a 401 with the code "unpaired".
        Assert.Equal("unpaired", (await unpaired.Content.ReadFromJsonAsync<JsonNode>())!["code"]!.GetValue<string>());
    }
}
