using System.Threading.Channels;
using TorreNex.Host.Catalog;
using TorreNex.Host.Music;
using TorreNex.Host.Panel;
using TorreNex.Host.Player;
using Microsoft.AspNetCore.Mvc;

namespace TorreNex.Host.Guest;

/// The mobile + desktop pages only run the playback-free library and proxy
/// endpoints; jukebox control and the config/catalog/library write side stay on
/// the local port the browser loads the page from.
public static class GuestEndpoints
{
    public static void UseGuestPortFilter(this WebApplication app, int guestPort) =>
        app.Use(async (ctx, next) =>
        {
            // Connections on any other port pass through untouched; only the guest port is
            // restricted.
            if (ctx.Connection.LocalPort != guestPort)
            {
                await next();
                return;
            }

            var path = ctx.Request.Path.Value ?? "/";
            // Matching is by prefix on the raw path, so every route under these prefixes is
            // reachable from the guest port, including /api/guest/admin, which its own group
            // guards separately.
            var allowed = path == "/guest" || path.StartsWith("/guest/") || path.StartsWith("/api/guest/")
                // The remote and panel surfaces come in over the tunnel too: their pages,
                // their reads and their actions, each guarded by its own group.
                || path == "/remote" || path.StartsWith("/remote/") || path.StartsWith("/api/remote/")
                || path == "/panel" || path.StartsWith("/panel/") || path.StartsWith("/api/panel/")
                || path.StartsWith("/assets/") || path.StartsWith("/media/covers/")
                || path == "/favicon.svg"
                || ScreenAccess.Screen(ctx) != null;

            if (!allowed)
            {
                // Disallowed paths get a bare 404 with no body, as if the route did not exist.
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            await next();
        });

    public static void MapGuestEndpoints(this WebApplication app)
    {
        // A separate group from the tokenised one below, so admin calls need local or screen
        // access but no guest token.
        var admin = ScreenAccess.LocalOrScreen(app.MapGroup("/api/guest/admin"));
        admin.MapGet("/", (GuestService g) => new { enabled = g.Enabled, urls = g.JoinUrls(), port = g.Port });
        admin.MapPost("/rotate", (GuestService g) =>
        {
            g.Rotate();
            return Results.Ok(new { enabled = g.Enabled, urls = g.JoinUrls(), port = g.Port });
        });

        // Every route under this group, including the nested service group, requires a valid
        // rotating code in the query string as "t"; a rotated code makes old QR links fail here
        // with 401.
        var api = app.MapGroup("/api/guest").AddEndpointFilter(async (ctx, next) =>
        {
            var g = ctx.HttpContext.RequestServices.GetRequiredService<GuestService>();
            if (!g.IsValid(ctx.HttpContext.Request.Query["t"]))
                return Results.Json(new { error = "This link has expired. Scan the QR code on the jukebox again." }, statusCode: 401);
            return await next(ctx);
        });

        // No Enabled check here, so the now-playing view still works while requests are off; the
        // flag tells the page to hide request controls.
        api.MapGet("/state", (GuestService g, PlayerService p) =>
        {
            var state = p.Snapshot();
            return new
            {
                enabled = g.Enabled,
                // Just what the now-playing panel needs; the full entries carry
                // fields a guest has no business seeing.
                current = state.Current is { } cur ? Slim(cur) : null,
                queue = state.Queue.Take(10).Select(Slim),
                queueTotal = state.Queue.Count
            };
        });
        api.MapGet("/catalog", (GuestService g, ICatalogSource catalog) =>
        {
            if (!g.Enabled)
                return Results.Json(new { error = "Guest requests are turned off on this jukebox." }, statusCode: 403);
            var snapshot = catalog.Load();
            // A null catalog load maps to 503 rather than an empty list.
            return snapshot is null ? Results.Problem("Catalog unavailable.", statusCode: 503) : Results.Ok(snapshot);
        });
        api.MapPost("/request", (GuestRequest r, HttpContext http, GuestService g) =>
            Answer(g.Request(GuestId(http), r.Source, r.TrackId)));

        api.MapGet("/services", (GuestService g, MusicProxy m, AppleConnection apple) =>
            new
            {
                apple = g.Enabled && m.AppleAvailable && apple.InUse, // only the account this jukebox is signed into
                spotify = g.Enabled && m.SpotifyAvailable
            });

        // Proxied service searches, so the guest phone never needs provider
        // credentials.
        var services = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            // Runs after the group token check, so the order is token, then enabled, then the
            // per-guest lookup limit.
            var g = ctx.HttpContext.RequestServices.GetRequiredService<GuestService>();
            if (!g.Enabled) return Disabled();
            if (!g.AllowLookup(GuestId(ctx.HttpContext)))
                return Results.Json(new { error = "Slow down a little: try that search again in a minute." }, statusCode: 429);
            return await next(ctx);
        });
        services.MapGet("/apple/{**path}", (string path, HttpRequest req, MusicProxy m, CancellationToken ct) =>
            m.AppleAsync(path, req.Query, ct));
        services.MapGet("/spotify/{**path}", (string path, HttpRequest req, MusicProxy m, CancellationToken ct) =>
            m.SpotifyAsync(path, req.Query, ct));

        api.MapPost("/request-found", async (FoundRequest r, HttpContext http, GuestService g, MusicProxy m, CancellationToken ct) =>
        {
            var id = GuestId(http);
            // Source is compared case-insensitively; anything other than the two services is
            // answered like a missing song.
            if (r.Source?.ToLowerInvariant() is not ("apple" or "spotify") || string.IsNullOrWhiteSpace(r.TrackId))
                return Results.NotFound(new { error = "That song isn't available." });
            // Checking limits first means a blocked guest costs no provider lookup.
            if (g.Blocked(id) is { } blocked) return Answer(blocked); // no metadata round trip once the limits say no

            var (track, failure) = await m.LookupTrackAsync(r.Source.ToLowerInvariant(), r.TrackId.Trim(), r.Kind, ct);
            // When the lookup reports no failure the track is treated as present; a failure result
            // goes back to the phone as is.
            return failure ?? Answer(g.RequestExternal(id, track!));
        });

        api.MapGet("/appearance", (CatalogStore store) =>
            Results.Content(store.GetState("appearance") ?? "{}", "application/json"));
    }

    private static IResult Disabled() =>
        Results.Json(new { error = "Guest requests are turned off on this jukebox." }, statusCode: 403);

    /// <summary>
    /// Success replies also use the "error" key, so the page can show every outcome through the
    /// same field.
    /// </summary>
    private static IResult Answer((GuestService.RequestOutcome Outcome, TimeSpan? Wait) r) => r.Outcome switch
    {
        GuestService.RequestOutcome.Queued or GuestService.RequestOutcome.Started
            => Results.Ok(new { error = "Requested! It's in the queue." }),
        GuestService.RequestOutcome.TooSoon
            => Results.Json(new { error = $"Hang on {Math.Ceiling(r.Wait!.Value.TotalSeconds)} seconds before your next request." }, statusCode: 429),
        GuestService.RequestOutcome.TooMany
            => Results.Json(new { error = "You already have 3 songs waiting. Request more once they've played." }, statusCode: 429),
        GuestService.RequestOutcome.NotFound
            => Results.NotFound(new { error = "That song isn't available." }),
        _ => Disabled()
    };

    /// The handful of queue fields the phones actually render (title, artist,
    /// artwork, source badge), instead of every track and every entry field the
    /// jukebox holds internally.
    private static object Slim(QueueEntry e) => new
    {
        title = e.Track.Title,
        artist = e.Track.Artist,
        art = e.Track.ArtworkUrl,
        source = e.Track.Source,
        key = e.Key
    };

    /// <summary>
    /// Rate limits are keyed by remote address in IPv4 form, so an IPv4 guest seen through a
    /// dual-stack socket keys the same as over plain IPv4. With no address, all such requests share
    /// "unknown".
    /// </summary>
    private static string GuestId(HttpContext http) =>
        http.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "unknown";

    public sealed record GuestRequest(string Source, string TrackId);
    /// A match found by searching a service. No Track in the body: clients can't
    /// invent metadata, so the jukebox looks the track up again first.
    public sealed record FoundRequest(string Source, string TrackId, string? Kind);
}
