/*
 * Exposes the player over HTTP under /api/player, with the route group limited by LocalOrScreen.
 * Each route binds a small request record, hands it to the injected PlayerService and turns the
 * service's answer into a status code. One GET route streams service state as server-sent events,
 * one JSON frame per state read from a subscription, with comment pings when nothing arrives.
 * Playback machines claim the output, send heartbeats, and report progress, end and failure with
 * their output id. AddTrack checks and trims externally sourced track data before queueing it,
 * taking the added-by label as a parameter.
 */
using System.Text.Json;
using TorreNex.Host.Panel;

namespace TorreNex.Host.Player;

public static class PlayerEndpoints
{
    public sealed record AddRequest(string Source, string TrackId, string Mode);
    public sealed record AddTrackRequest(string Source, string TrackId, string Kind, string Title, string Artist, string Album, string? ArtworkUrl, string Mode);

    public sealed record AddArtistRequest(long ArtistId);

    public sealed record KeyRequest(long Key);
    public sealed record MoveRequest(long Key, int By);
    public sealed record PlayingRequest(bool Playing);
    public sealed record VolumeRequest(double Volume);
    public sealed record SeekRequest(double Position);
    public sealed record AutoplayRequest(bool On, List<string> Genres, bool? Smart = null);
    public sealed record ProgressRequest(long Key, double Position, double Duration, string? OutputId);
    public sealed record FailedRequest(long Key, string Message, string? OutputId, bool Unavailable = false);
    public sealed record EndedRequest(long Key, string? OutputId);
    public sealed record OutputRequest(string OutputId);

    /// <summary>
    /// Matching ignores case, and null or any unknown text falls back to End: "NEXT" gives Next,
    /// while "later" or null gives End.
    /// </summary>
    static PlayerService.AddMode ParseMode(string? mode) => mode?.ToLowerInvariant() switch
    {
        "now" => PlayerService.AddMode.Now,
        "next" => PlayerService.AddMode.Next,
        _ => PlayerService.AddMode.End,
    };

    public static void MapPlayerEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/player").LocalOrScreen();

        group.MapGet("/", (PlayerService p) => p.Snapshot());

        group.MapGet("/events", StreamEvents);

        group.MapPost("/add", (AddRequest r, PlayerService p) =>
        {
            // Adds from these routes are recorded as "kiosk". Any result other than NotFound
            // returns 200, and started is true only for Started.
            var result = p.Add(r.Source, r.TrackId, "kiosk", ParseMode(r.Mode));
            return result == PlayerService.AddResult.NotFound
                ? Results.NotFound(new { message = "That song isn't in the catalog." })
                : Results.Ok(new { started = result == PlayerService.AddResult.Started });
        });

        group.MapPost("/add-track", (AddTrackRequest r, PlayerService p) => AddTrack(r, p, "kiosk"));

        group.MapPost("/add-artist", (AddArtistRequest r, PlayerService p) =>
            Results.Ok(new { queued = p.AddArtist(r.ArtistId, "kiosk") }));

        group.MapPost("/next", (PlayerService p) => { p.Next(); return Results.NoContent(); });
        group.MapPost("/playing", (PlayingRequest r, PlayerService p) => { p.SetPlaying(r.Playing); return Results.NoContent(); });

        group.MapPost("/remove", (KeyRequest r, PlayerService p) =>
            p.Remove(r.Key) ? Results.NoContent() : Results.NotFound());

        // Pull a queue pick forward. Returns 404 if the pick is no longer
        // in the queue.
        group.MapPost("/play-queued", (KeyRequest r, PlayerService p) =>
            p.PlayQueued(r.Key) ? Results.NoContent() : Results.NotFound());

        group.MapPost("/move", (MoveRequest r, PlayerService p) =>
            p.Move(r.Key, r.By) ? Results.NoContent() : Results.NotFound());

        group.MapPost("/shuffle", (PlayerService p) => { p.ShuffleQueue(); return Results.NoContent(); });
        group.MapPost("/clear", (PlayerService p) => { p.ClearQueue(); return Results.NoContent(); });
        group.MapPost("/seek", (SeekRequest r, PlayerService p) =>
            p.Seek(r.Position) ? Results.NoContent() : Results.Conflict(new { message = "Nothing to seek in." }));
        group.MapPost("/volume", (VolumeRequest r, PlayerService p) => { p.SetVolume(r.Volume); return Results.NoContent(); });
        group.MapPost("/autoplay", (AutoplayRequest r, PlayerService p) => { p.SetAutoplay(r.On, r.Genres, r.Smart); return Results.NoContent(); });

        // A machine claims the output and keeps it alive while it plays.
        group.MapPost("/output/claim", (OutputRequest r, PlayerService p) => { p.ClaimOutput(r.OutputId); return Results.NoContent(); });
        // The mine field carries Heartbeat's answer for this output id.
        group.MapPost("/output/heartbeat", (OutputRequest r, PlayerService p) => Results.Ok(new { mine = p.Heartbeat(r.OutputId) }));

        group.MapPost("/ended", (EndedRequest r, PlayerService p) => { p.Ended(r.Key, r.OutputId); return Results.NoContent(); });
        group.MapPost("/progress", (ProgressRequest r, PlayerService p) => { p.Progress(r.Key, r.Position, r.Duration, r.OutputId); return Results.NoContent(); });

        group.MapPost("/failed", (FailedRequest r, PlayerService p) =>
        { p.Failed(r.Key, r.Message, r.OutputId, r.Unavailable); return Results.NoContent(); });
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, shared by every
    /// frame the stream sends.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static async Task StreamEvents(HttpContext http, PlayerService p, CancellationToken aborted)
    {
        // Follow the request — but also end cleanly when the host is
        // shutting down, rather than being cut off by the stop-host timeout.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(
            aborted, http.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        var ct = both.Token;
        // These headers mark the response as an event stream and ask clients and proxies that
        // honor them not to cache or buffer it.
        http.Response.Headers.ContentType = "text/event-stream";
        http.Response.Headers.CacheControl = "no-cache";
        http.Response.Headers["X-Accel-Buffering"] = "no";

        // The subscription uses the linked token, so it follows both the client disconnect and
        // host shutdown.
        var reader = p.Subscribe(ct);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // 20s of silence → a comment line; some proxies drop idle streams.
                using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
                quiet.CancelAfter(TimeSpan.FromSeconds(20));
                string frame;
                try
                {
                    var state = await reader.ReadAsync(quiet.Token);
                    frame = $"data: {JsonSerializer.Serialize(state, Json)}\n\n";
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    frame = ": ping\n\n";
                }
                // Writes use ct rather than the idle token, so the 20-second timer cannot cut off
                // a write.
                await http.Response.WriteAsync(frame, ct);
                await http.Response.Body.FlushAsync(ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or System.Threading.Channels.ChannelClosedException) { }
    }

    internal static PlayerService.AddMode Mode(string? mode) => ParseMode(mode);

    internal static IResult AddTrack(AddTrackRequest r, PlayerService p, string addedBy)
    {
        var source = r.Source?.ToLowerInvariant();
        // The source must be apple or spotify in any case. TrackId must be non-blank and at most
        // 100 characters, checked before trimming. Title and Artist must be non-blank, while
        // Album, Kind and ArtworkUrl may be missing.
        if ((source is not ("apple" or "spotify")) || string.IsNullOrWhiteSpace(r.TrackId) || r.TrackId.Length > 100
            || string.IsNullOrWhiteSpace(r.Title) || string.IsNullOrWhiteSpace(r.Artist))
            return Results.BadRequest(new { message = "Incomplete track." });

        // Only an exact, case-sensitive "video" keeps the video kind, and anything else becomes
        // song. Text fields are cut to 300 characters and the artwork URL to 1000.
        var track = new TorreNex.Host.Catalog.CatalogTrack(source, r.TrackId.Trim(), r.Kind == "video" ? "video" : "song",
            Truncate(r.Title, 300), Truncate(r.Artist, 300), Truncate(r.Album, 300), Truncate(r.ArtworkUrl, 1000));

        // External songs have no real performing artist id — group by name.
        var artist = new PlayerArtist(0, track.Artist, "", track.ArtworkUrl);
        var result = p.AddExternal(track, artist, addedBy, ParseMode(r.Mode));
        return Results.Ok(new { started = result == PlayerService.AddResult.Started });
    }

    /// <summary>
    /// A null string becomes "". Longer strings keep their first max characters, so a 305-character
    /// title keeps its first 300.
    /// </summary>
    internal static string Truncate(string? s, int max) => s is null ? "" : (s.Length <= max ? s : s[..max]);
}
