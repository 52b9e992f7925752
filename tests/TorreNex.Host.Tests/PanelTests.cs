/*
 * Drives the settings panel's HTTP surfaces on a freshly started host, checking status codes and
 * JSON fields rather than internals. Each test builds its own Jukebox and disposes it with
 * `using`, so nothing carries over between tests. The host runs without the Pro plan, so several
 * surfaces answer 403. The party-mode test relies on call order: it sets the first PIN, sees
 * locked changes refused, unlocks them with a pass sent in the X-Party-Pass header, revokes it,
 * changes the PIN, and finally trips the wrong-PIN lockout.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;

namespace TorreNex.Host.Tests;

/// <summary>The settings panel's own surfaces: Party Mode, appearance, Sonos, Spiral, voice, lyrics,
/// the windows and the app.</summary>
public class PanelTests
{
    [Fact]
    public async Task Party_mode_locks_changes_until_the_PIN_or_a_pass()
    {
        using var jukebox = new Jukebox();
        // With no PIN stored yet, turning on without one is a bad request; the second call stores
        // "2468" as the PIN and switches party mode on in the same step.
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Post("/api/party/on", new { pin = (string?)null })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await jukebox.Post("/api/party/on", new { pin = "2468" })).StatusCode);

        // Adding to the library is a locked change, so it is refused with 403 and a body whose
        // kind is "party".
        var refused = await jukebox.AddSong("1", "Dreams", "Fleetwood Mac");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("party", (await refused.Content.ReadFromJsonAsync<JsonNode>())!["kind"]!.GetValue<string>());
        // Reads stay open while party mode is on; only the listed changes are locked.
        Assert.Equal(HttpStatusCode.OK, (await jukebox.Kiosk.GetAsync("/api/catalog")).StatusCode);
        Assert.True((await jukebox.Json("/api/player"))["partyMode"]!.GetValue<bool>());

        // Sends a request through the kiosk client with the pass in the X-Party-Pass header and
        // always attaches a JSON body, an empty object when none is given.
        Task<HttpResponseMessage> Send(HttpMethod method, string path, string pass, object? body = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body ?? new { }) };
            request.Headers.Add("X-Party-Pass", pass);
            return jukebox.Kiosk.SendAsync(request);
        }
        // Trades a PIN for a pass and returns the string from the reply's "pass" field.
        async Task<string> Pass(string pin) =>
            (await (await jukebox.Post("/api/party/pass", new { pin })).Content.ReadFromJsonAsync<JsonNode>())!["pass"]!.GetValue<string>();
        async Task<bool> On() => (await jukebox.Json("/api/party"))["on"]!.GetValue<bool>();

        var pass = await Pass("2468");
        // With a live pass, the locked PUT to /api/appearance goes through and answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Put, "/api/appearance", pass)).StatusCode);
        // DELETE on /api/party/pass revokes the pass it carries, so the same PUT with that pass is
        // refused again on the next line.
        await Send(HttpMethod.Delete, "/api/party/pass", pass);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Put, "/api/appearance", pass)).StatusCode);

        // Changing the PIN is a locked change too: it takes a pass as well as the current PIN.
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/party/pin", new { currentPin = "2468", newPin = "1357" })).StatusCode);
        // The previous pass was revoked, so a fresh one is needed before the PIN can be changed.
        pass = await Pass("2468");
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/party/pin", pass, new { currentPin = "2468", newPin = "1357" })).StatusCode);
        // A live pass turns it off without the PIN.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/party/off", pass, new { pin = (string?)null })).StatusCode);
        // Turning off with a pass leaves the new PIN "1357" stored for the next time party mode is
        // switched on.
        Assert.False(await On());
        // A PIN already exists, so turning on needs none this time.
        await jukebox.Post("/api/party/on", new { pin = (string?)null });
        // The old PIN "2468" is now wrong and is refused with 403, while the new one on the next
        // line switches party mode off.
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/party/off", new { pin = "2468" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await jukebox.Post("/api/party/off", new { pin = "1357" })).StatusCode);
        Assert.False(await On());

        await jukebox.Post("/api/party/on", new { pin = (string?)null });
        // Four wrong PINs leave party mode on without a lockout answer yet.
        for (var i = 0; i < 4; i++) await jukebox.Post("/api/party/off", new { pin = "1111" });
        // The fifth wrong attempt answers 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await jukebox.Post("/api/party/off", new { pin = "1111" })).StatusCode);
        // While locked out, even the correct PIN "1357" gets 429, so party mode stays on, as the
        // next assertion shows.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await jukebox.Post("/api/party/off", new { pin = "1357" })).StatusCode);
        Assert.True(await On());
    }

    [Fact]
    public async Task Appearance_is_stored_as_one_json_object_and_reset()
    {
        using var jukebox = new Jukebox();
        // Before anything is stored, the appearance reads back as an empty JSON object.
        Assert.Equal("{}", await jukebox.Kiosk.GetStringAsync("/api/appearance"));
        // Only a JSON object is accepted; an array body is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Kiosk.PutAsync("/api/appearance", new StringContent("[1]"))).StatusCode);
        // An object holding a 17,000-character string is too large and is refused, so there is a
        // size cap on the stored text.
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Kiosk.PutAsync("/api/appearance", new StringContent("{\"x\":\"" + new string('a', 17000) + "\"}"))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Kiosk.PutAsync("/api/appearance", new StringContent("""{"bgColor1":"#000"}"""))).StatusCode);
        // The stored object is returned exactly as it was sent.
        Assert.Equal("""{"bgColor1":"#000"}""", await jukebox.Kiosk.GetStringAsync("/api/appearance"));
        // There is no versioned sub-path; only /api/appearance itself is routed.
        Assert.Equal(HttpStatusCode.NotFound, (await jukebox.Kiosk.GetAsync("/api/appearance/v1")).StatusCode);
        // DELETE resets the appearance, so it reads back as "{}" again.
        await jukebox.Kiosk.DeleteAsync("/api/appearance");
        Assert.Equal("{}", await jukebox.Kiosk.GetStringAsync("/api/appearance"));
    }

    [Fact]
    public async Task Sonos_settings_are_saved_and_its_controls_are_Pro()
    {
        using var jukebox = new Jukebox();
        var sonos = await jukebox.Json("/api/sonos");
        // On a fresh host the speakers are disabled, not allowed by the plan and reported as
        // "off".
        Assert.Equal((false, false, "off"), (sonos["enabled"]!.GetValue<bool>(), sonos["allowed"]!.GetValue<bool>(), sonos["status"]!.GetValue<string>()));
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Post("/api/sonos/settings", new { enabled = true })).StatusCode);
        // A settings body carrying only inputUuid is refused as a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Post("/api/sonos/settings", new { inputUuid = "RINCON_X" })).StatusCode);
        // The enable flag saved on the line before is checked on the HostSettings object taken
        // from the host's services, not just in the HTTP reply.
        Assert.True(jukebox.Get<Settings.HostSettings>().SonosEnabled);
        // Playing to a speaker group is a Pro control, so it answers 403 on this plan.
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/sonos/groups/g1/play")).StatusCode);
    }

    [Fact]
    public async Task Spiral_is_tested_on_this_PC_and_pinning_it_is_Pro()
    {
        using var jukebox = new Jukebox();
        var state = await jukebox.Json("/api/spiral");
        // The state reports no Pro plan and a default port of 8088.
        Assert.Equal((false, 8088), (state["pro"]!.GetValue<bool>(), state["port"]!.GetValue<int>()));
        // Saving Spiral settings is a Pro change and answers 403 here.
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Post("/api/spiral/settings", new { enabled = true })).StatusCode);
        var test = await (await jukebox.Post("/api/spiral/test")).Content.ReadFromJsonAsync<JsonNode>();
        // The test call must succeed on this PC; its message is passed as the assertion's failure
        // text.
        Assert.True(test!["ok"]!.GetValue<bool>(), test["message"]!.GetValue<string>());
    }

    [Fact]
    public async Task Voice_needs_the_account_and_Pro_and_its_preview_goes_through_the_server()
    {
        using var plain = new Jukebox();
        // Without the Voice:Preview setting, the voice endpoints are not routed at all and answer
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await plain.Post("/api/voice/test", new { kind = "volume" })).StatusCode);

        // Passes Voice:Preview=true as host configuration so the voice endpoints exist.
        using var jukebox = new Jukebox(settings: [("Voice:Preview", "true")]);
        var state = await jukebox.Json("/api/voice");
        Assert.Equal((true, false, false, "Off"), (state["preview"]!.GetValue<bool>(), state["pro"]!.GetValue<bool>(),
            state["signedIn"]!.GetValue<bool>(), state["status"]!.GetValue<string>()));
        var off = await jukebox.Post("/api/voice", new { on = true });
        // Switching voice on while signed out is a 409 whose message asks the user to sign in.
        Assert.Equal(HttpStatusCode.Conflict, off.StatusCode);
        Assert.Contains("Sign in", (await off.Content.ReadFromJsonAsync<JsonNode>())!["message"]!.GetValue<string>());
        // A preview while signed out answers 502.
        Assert.Equal(HttpStatusCode.BadGateway, (await jukebox.Post("/api/voice/test", new { kind = "volume" })).StatusCode);

        await jukebox.SignIn("voice@example.com");
        // Once signed in, switching on still fails, now with a message that mentions Pro.
        Assert.Contains("Pro", (await (await jukebox.Post("/api/voice", new { on = true })).Content.ReadFromJsonAsync<JsonNode>())!["message"]!.GetValue<string>());
        // No jukebox has voice switched on, so the server answers that itself.
        var reply = await (await jukebox.Post("/api/voice/test", new { kind = "volume", args = new { level = 40 } })).Content.ReadFromJsonAsync<JsonNode>();
        // The server's reply to the preview reports ok=false but still carries a non-empty "say"
        // text.
        Assert.False(reply!["ok"]!.GetValue<bool>());
        Assert.False(string.IsNullOrEmpty(reply["say"]!.GetValue<string>()));
        // Switching voice off is accepted without the account or the plan.
        Assert.Equal(HttpStatusCode.OK, (await jukebox.Post("/api/voice", new { on = false })).StatusCode);
    }

    [Fact]
    public async Task Lyrics_are_Pro()
    {
        using var jukebox = new Jukebox();
        // Lyrics lookups are refused with 403 without Pro.
        Assert.Equal(HttpStatusCode.Forbidden, (await jukebox.Kiosk.GetAsync("/api/lyrics?artist=Queen&title=Bohemian%20Rhapsody")).StatusCode);
    }

    [Fact]
    public async Task The_kiosk_and_TV_windows_answer_that_there_is_no_desktop_here()
    {
        using var jukebox = new Jukebox();
        // Closing the kiosk window answers 409 because the test host has no window to close.
        Assert.Equal(HttpStatusCode.Conflict, (await jukebox.Post("/api/kiosk/close")).StatusCode);
        // No displays are listed, so choosing one by any id is a bad request on the next line.
        Assert.Empty((await jukebox.Json("/api/tv/displays"))["displays"]!.AsArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Post("/api/tv/display", new { id = "x" })).StatusCode);
        // Placing the TV window with no display chosen reports the outcome "noDisplayChosen"
        // instead of failing.
        Assert.Equal("noDisplayChosen", (await (await jukebox.Post("/api/tv/place")).Content.ReadFromJsonAsync<JsonNode>())!["outcome"]!.GetValue<string>());
        // Unlocking the TV window reports applied=false.
        Assert.False((await (await jukebox.Post("/api/tv/unlock")).Content.ReadFromJsonAsync<JsonNode>())!["applied"]!.GetValue<bool>());
    }

    [Fact]
    public async Task The_app_reports_updates_keeps_its_settings_and_quits()
    {
        using var jukebox = new Jukebox();
        var app = await jukebox.Json("/api/app");
        // The test host is not an installed copy and does not start with the OS, and it reports no
        // firewall state.
        Assert.Equal((false, false), (app["current"]!["installed"]!.GetValue<bool>(), app["startWithWindows"]!.GetValue<bool>()));
        Assert.Null(app["firewall"]);
        // Both settings are saved in one PUT, and autoInstall reads back as true.
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Kiosk.PutAsJsonAsync("/api/app/settings", new { autoInstall = true, startWithWindows = true })).StatusCode);
        Assert.True((await jukebox.Json("/api/app"))["current"]!["autoInstall"]!.GetValue<bool>());
        var check = await (await jukebox.Post("/api/app/updates/check")).Content.ReadFromJsonAsync<JsonNode>();
        // An update check records an error mentioning "installed", since this copy is not
        // installed.
        Assert.Contains("installed", check!["lastError"]!.GetValue<string>());
        // Applying an update and opening the firewall both answer 409 on this uninstalled copy.
        Assert.Equal(HttpStatusCode.Conflict, (await jukebox.Post("/api/app/updates/apply")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await jukebox.Post("/api/app/firewall/allow")).StatusCode);

        // The stopping token is taken before quitting so the shutdown signal can be watched after
        // the call.
        var stopping = jukebox.Get<IHostApplicationLifetime>().ApplicationStopping;
        Assert.Equal(HttpStatusCode.NoContent, (await jukebox.Post("/api/app/quit")).StatusCode);
        // Waits up to five seconds, ending early once the host starts stopping; the empty
        // continuation swallows the cancellation so the await never throws.
        await Task.Delay(TimeSpan.FromSeconds(5), stopping).ContinueWith(_ => { });
        Assert.True(stopping.IsCancellationRequested);
    }
}
