/*
 * Maps GET /api/lyrics, which looks up lyrics for a song on LRCLIB and hands back its plain text
 * and its time-stamped lines. A request passes the Pro check first, then the artist and title
 * check, then becomes an LRCLIB query built from the trimmed fields. The query is sent through one
 * shared client that times out after ten seconds. The answer comes back as 200 with whichever
 * lyrics exist, 404 when LRCLIB knows no lyrics, or 502 when the service fails, answers badly or
 * times out.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorreNex.Host.Account;
using TorreNex.Host.Install;
using TorreNex.Host.Panel;

namespace TorreNex.Host.Music;

/// <summary>
/// Lyrics for the song playing (Pro), from LRCLIB's public lyrics database: plain text and, when it
/// has them, time-stamped (LRC) lines.
/// </summary>
public static class LyricsEndpoints
{
    /// <summary>
    /// One client serves every request, so its headers must be set only in CreateClient and never
    /// per request.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Hitting this timeout raises a TaskCanceledException while the caller's token is still
        // live, which the catch below turns into a 502.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // LRCLIB asks its callers to say who they are.
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"torreNex/{AppInfo.Version}");
        return http;
    }

    public static void MapLyricsEndpoints(this WebApplication app)
    {
        app.MapGet("/api/lyrics", async (string? artist, string? title, string? album, double? duration,
            IEntitlements entitlements, CancellationToken ct) =>
        {
            // The entitlement is checked before the arguments, so a free plan always gets 403,
            // even for a request with no artist.
            if (!entitlements.Has(ProFeature.Lyrics))
                return Results.Json(new { error = "Lyrics are a torreNex Pro feature." }, statusCode: 403);
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
                return Results.BadRequest(new { error = "Lyrics need the song's artist and title." });

            // Null values are dropped when the URL is built, so only the fields that are known are
            // sent. For example, a duration of 213.6 is sent as "214", while 0, a negative
            // duration or none at all leaves the field out.
            var query = new Dictionary<string, string?>
            {
                ["artist_name"] = artist.Trim(),
                ["track_name"] = title.Trim(),
                ["album_name"] = string.IsNullOrWhiteSpace(album) ? null : album.Trim(),
                // LRCLIB matches the duration in whole seconds.
                ["duration"] = duration is > 0 ? Math.Round(duration.Value).ToString(CultureInfo.InvariantCulture) : null,
            };
            // Each value is escaped with Uri.EscapeDataString, so a title "Rock & Roll" is sent as
            // track_name=Rock%20%26%20Roll and its ampersand cannot split the query.
            var url = "https://lrclib.net/api/get?" + string.Join('&', query.Where(kv => kv.Value is not null)
                .Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value!)));
            try
            {
                using var res = await Http.GetAsync(url, ct);
                // A 404 is let through here so that it ends in the not-found reply below, while
                // any other failing status becomes a 502 that carries the code.
                if (res.StatusCode != System.Net.HttpStatusCode.NotFound && !res.IsSuccessStatusCode)
                    return Results.Json(new { error = $"The lyrics service didn't answer ({(int)res.StatusCode})." }, statusCode: 502);
                // LRCLIB answers 404 for a song it doesn't know; an instrumental has no lyrics either.
                var found = res.IsSuccessStatusCode ? JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)) : null;
                // A JSON null or a missing field gives null through the ?. chain. A field that
                // holds a non-string value makes GetValue throw InvalidOperationException, which
                // the catch turns into a 502.
                var plain = found?["plainLyrics"]?.GetValue<string>();
                var synced = found?["syncedLyrics"]?.GetValue<string>();
                return plain is null && synced is null
                    ? Results.NotFound(new { error = "No lyrics found for this song." })
                    : Results.Ok(new { plain, synced });
            }
            catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException
                || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // A TaskCanceledException counts as a service failure only when the request's own
                // token isn't cancelled. When the caller has gone away, the cancellation is left
                // to propagate.
                return Results.Json(new { error = "Couldn't reach the lyrics service. Is the jukebox online?" }, statusCode: 502);
            }
        }).LocalOrScreen();
    }
}
