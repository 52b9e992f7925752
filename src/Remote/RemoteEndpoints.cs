using System.Text.Json;
using TorreNex.Host.Account;
using TorreNex.Host.Catalog;
using TorreNex.Host.Guest;
using TorreNex.Host.Music;
using TorreNex.Host.Party;
using TorreNex.Host.Panel;
using TorreNex.Host.Player;
using TorreNex.Host.Settings;
using TorreNex.Host.Sonos;

namespace TorreNex.Host.Remote;

// The phone's control surface. Two groups, different guards:
//
//   /api/remote/pair            — public; the 10-char code in the body authenticates once
//   /api/remote/admin/**        — the jukebox's own UI; same local/screen rules as the panel
//   /api/remote/**              — device-bearer; a paired phone acting as its owner
//
// Everything device-bearer mirrors an existing panel endpoint by delegating to the service the
// panel endpoint uses, so a phone can never do what the panel can't.
public static class RemoteEndpoints
{
    // Everything a paired phone adds to the queue is attributed to this.
    private const string AddedBy = "remote";

    public static void MapRemoteEndpoints(this WebApplication app)
    {
        var admin = app.MapGroup("/api/remote/admin").LocalOrScreen();
        admin.MapGet("/", (RemoteService r, GuestService g) => AdminView(r, g));
        admin.MapPost("/pairing", (RemoteService r, GuestService g) =>
        {
            // Only opening a new pairing needs Pro. Cancelling and forgetting stay open so the
            // screen can still clear out phones after Pro is revoked.
            if (!r.Enabled)
                return Results.Json(new
                {
                    error = "The Admin Remote is a torreNex Pro feature.",
                }, statusCode: StatusCodes.Status403Forbidden);
            r.StartPairing();
            return Results.Ok(AdminView(r, g));
        });
        admin.MapDelete("/pairing", (RemoteService r) => { r.CancelPairing(); return Results.NoContent(); });
        admin.MapDelete("/devices/{id}", (string id, RemoteService r) =>
            r.Forget(id) ? Results.NoContent() : Results.NotFound());
        admin.MapDelete("/devices", (RemoteService r) => { r.ForgetAll(); return Results.NoContent(); });

        // This is mapped on the app itself, not on either group, so neither the bearer filter nor
        // the local/screen guard runs. The code in the body is the only check.
        app.MapPost("/api/remote/pair", (PairRequest req, RemoteService r) =>
        {
            // The token is only present when the outcome is Paired.
            var (outcome, token) = r.Pair(req.Code, req.Name);
            return PairAnswer(outcome, token);
        });

        // The filter covers every endpoint mapped on this group or on groups nested inside it,
        // including the Sonos and party routes below. The admin routes and /pair are outside it.
        var remote = app.MapGroup("/api/remote").AddEndpointFilter(async (ctx, next) =>
        {
            var r = ctx.HttpContext.RequestServices.GetRequiredService<RemoteService>();
            var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
            // The prefix match is ordinal and case-sensitive, so a header like "bearer x" is not
            // read as a token and falls through to the screen check instead.
            var device = header.StartsWith("Bearer ", StringComparison.Ordinal)
                // Sent by the phone. A revoked or unknown token is a 401 — the app goes back to
                // the pairing screen rather than retrying into a wall.
                ? r.Authenticate(header["Bearer ".Length..].Trim())
                // No token: the jukebox's own screen, recognised the same way the panel does.
                : ScreenAccess.Screen(ctx.HttpContext);
            // Identity is checked before the Pro check, so an unknown phone always gets 401
            // "unpaired" and never learns whether Pro is active.
            if (device is null)
                return Results.Json(new
                {
                    error = "This phone isn't paired with the jukebox (or was removed).",
                    code = "unpaired",
                }, statusCode: StatusCodes.Status401Unauthorized);
            // Revoking Pro locks paired phones out. Not a 401: the pairing itself is fine, and
            // the app shouldn't go back to the pairing screen.
            if (!r.Enabled)
                return Results.Json(new
                {
                    error = "The Admin Remote is a torreNex Pro feature. Upgrade on the jukebox in Settings.",
                    code = "pro",
                }, statusCode: StatusCodes.Status403Forbidden);
            // /me and /forget read the caller back under this exact key, so it must stay in step
            // with theirs. Whatever the screen check returned is stored here too.
            ctx.HttpContext.Items[nameof(RemoteService.DeviceInfo)] = device;
            return await next(ctx);
        });

        remote.MapGet("/me", (HttpContext http) =>
        {
            // A 404 here means the filter stored something that isn't a DeviceInfo, such as
            // whatever the screen check returns.
            if (http.Items[nameof(RemoteService.DeviceInfo)] is not RemoteService.DeviceInfo d)
                return Results.NotFound();
            return Results.Ok(new { name = d.Name });
        });
        remote.MapPost("/forget", (HttpContext http, RemoteService r) =>
        {
            // The device removes itself and always gets 204, even when no DeviceInfo was stored. A
            // second call is harmless.
            if (http.Items[nameof(RemoteService.DeviceInfo)] is RemoteService.DeviceInfo d) r.Forget(d.Id);
            return Results.NoContent();
        });
        // ── theme ────────────────────────────────────────────────────────────────────────
        // The theme it shows — opaque to the host, passed through as stored.
        remote.MapGet("/appearance", (CatalogStore store) =>
            Results.Content(store.GetState("appearance") ?? "{}", "application/json"));

        // ── player ───────────────────────────────────────────────────────────────────────
        remote.MapGet("/state", (PlayerService p) => p.Snapshot());
        // The filter runs once, when the stream opens. Forgetting the device later does not end an
        // event stream that is already open.
        remote.MapGet("/events", PlayerEndpoints.StreamEvents);
        remote.MapPost("/add", (PlayerEndpoints.AddRequest req, PlayerService p) =>
        {
            // Every add from a phone is recorded as AddedBy. Only NotFound becomes a 404. Any
            // other result is 200, and "started" is true only when the add began playback.
            var result = p.Add(req.Source, req.TrackId, AddedBy, PlayerEndpoints.Mode(req.Mode));
            return result == PlayerService.AddResult.NotFound
                ? Results.NotFound(new { error = "That song isn't in the catalog." })
                : Results.Ok(new { started = result == PlayerService.AddResult.Started });
        });
        remote.MapPost("/add-track", (PlayerEndpoints.AddTrackRequest req, PlayerService p) =>
            PlayerEndpoints.AddTrack(req, p, AddedBy));
        remote.MapPost("/add-artist", (PlayerEndpoints.AddArtistRequest req, PlayerService p) =>
            Results.Ok(new { added = p.AddArtist(req.ArtistId, AddedBy) }));
        remote.MapPost("/next", (PlayerService p) => { p.Next(); return Results.NoContent(); });
        remote.MapPost("/playing", (PlayerEndpoints.PlayingRequest req, PlayerService p) =>
        {
            p.SetPlaying(req.Playing);
            return Results.NoContent();
        });
        remote.MapPost("/remove", (PlayerEndpoints.KeyRequest req, PlayerService p) =>
            p.Remove(req.Key) ? Results.NoContent() : Results.NotFound());
        remote.MapPost("/play-queued", (PlayerEndpoints.KeyRequest req, PlayerService p) =>
            p.PlayQueued(req.Key) ? Results.NoContent() : Results.NotFound());
        remote.MapPost("/move", (PlayerEndpoints.MoveRequest req, PlayerService p) =>
            p.Move(req.Key, req.By) ? Results.NoContent() : Results.NotFound());
        remote.MapPost("/shuffle", (PlayerService p) =>
        {
            p.ShuffleQueue();
            return Results.NoContent();
        });
        remote.MapPost("/clear", (PlayerService p) => { p.ClearQueue(); return Results.NoContent(); });
        remote.MapPost("/volume", (PlayerEndpoints.VolumeRequest req, PlayerService p) =>
        {
            p.SetVolume(req.Volume);
            return Results.NoContent();
        });
        remote.MapPost("/autoplay", (PlayerEndpoints.AutoplayRequest req, PlayerService p) =>
        {
            p.SetAutoplay(req.On, req.Genres, req.Smart);
            return Results.NoContent();
        });

        // ── catalog ──────────────────────────────────────────────────────────────────────
        remote.MapGet("/catalog", (ICatalogSource catalog) =>
            catalog.Load() is { } snap
                ? Results.Ok(snap)
                : Results.Problem("Catalog unavailable.", statusCode: StatusCodes.Status503ServiceUnavailable));
        remote.MapGet("/playlists", (CatalogStore store) => store.Playlists());
        remote.MapGet("/playlists/{id:long}", (long id, CatalogStore store) =>
            store.GetPlaylist(id) is { } p ? Results.Ok(p) : Results.NotFound());

        // ── library + playlists (Pro) ────────────────────────────────────────────────────
        remote.MapPost("/library/add", (LibraryEndpoints.LibraryAddRequest req, CatalogStore store) =>
            LibraryEndpoints.AddToLibrary(req, store));
        remote.MapPost("/playlists/add", (LibraryEndpoints.PlaylistAddRequest req, CatalogStore store,
            IEntitlements entitlements) => LibraryEndpoints.AddToPlaylist(req, store, entitlements));
        remote.MapPost("/playlists/{id:long}/queue",
            (long id, LibraryEndpoints.PlaylistQueueRequest req, CatalogStore store, PlayerService player) =>
            LibraryEndpoints.QueuePlaylist(id, req, store, player, AddedBy));

        // ── services ─────────────────────────────────────────────────────────────────────
        remote.MapGet("/services", (MusicProxy m, AppleConnection apple) =>
            new { appleMusic = m.AppleAvailable && apple.InUse, spotify = m.SpotifyAvailable });
        remote.MapGet("/apple/{**path}", (string path, HttpRequest req, MusicProxy m, CancellationToken ct) =>
            m.AppleAsync(path, req.Query, ct));
        remote.MapGet("/spotify/{**path}", (string path, HttpRequest req, MusicProxy m, CancellationToken ct) =>
            m.SpotifyAsync(path, req.Query, ct));
        remote.MapGet("/sonos", (SonosService s) => s.Snapshot);
        // This is a nested group under the remote group, so the Sonos controls inherit the
        // device-or-screen filter and the Pro check.
        SonosEndpoints.MapControls(remote.MapGroup("/sonos"));
        // The party routes are mapped onto the filtered group, so they need a paired device or the
        // screen.
        remote.MapAdminParty();

        remote.MapGet("/spiral", (HostSettings settings, IEntitlements entitlements) =>
            Spiral.SpiralEndpoints.State(settings, entitlements));
    }

    /// <summary>The answer to a pairing attempt; the panel's own pairing shares it.</summary>
    internal static IResult PairAnswer(RemoteService.PairOutcome outcome, string? token) => outcome switch
    {
        // The token is returned exactly once; the phone keeps it.
        RemoteService.PairOutcome.Paired => Results.Ok(new { token }),
        RemoteService.PairOutcome.TooManyDevices => Results.Json(new
        {
            error = $"This jukebox already has {RemoteService.MaxDevices} phones paired. " +
                    "Remove one in Settings → Admin Remote.",
        }, statusCode: StatusCodes.Status409Conflict),
        RemoteService.PairOutcome.Disabled => Results.Json(new
        {
            error = "The Admin Remote is a torreNex Pro feature.",
        }, statusCode: StatusCodes.Status403Forbidden),
        // Deliberately one message for a wrong code, an expired one, and nothing open:
        // the endpoint shouldn't tell a stranger which of those it is.
        _ => Results.Json(new
        {
            error = "That pairing code has expired. Tap “Pair a phone or tablet” on " +
                    "the jukebox and scan the new code.",
        }, statusCode: StatusCodes.Status401Unauthorized),
    };

    private static object AdminView(RemoteService r, GuestService g)
    {
        // The "enabled" field reports whether Pro is active, not whether any device is paired.
        var paired = r.Enabled;
        var devices = r.Devices();
        var p = r.Pairing;
        return new
        {
            enabled = paired,
            devices,
            pairing = p is null ? null : new
            {
                expiresAt = p.ExpiresAt,
                // One link per LAN address; the fragment carries the code and the port is
                // the host's own, so a non-default one still pairs.
                urls = GuestService.LanAddresses().Select(ip => $"http://{ip}:{g.Port}/remote#pair={p.Code}").ToList(),
                // The same code, opening the panel page instead.
                castUrls = GuestService.LanAddresses().Select(ip => $"http://{ip}:{g.Port}/panel#pair={p.Code}").ToList(),
            },
        };
    }

    /// <summary>
    /// Name may be null. What the device is then called is up to Pair.
    /// </summary>
    public sealed record PairRequest(string Code, string? Name);
}
