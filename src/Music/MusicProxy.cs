/*
 * Relays the phone's Apple Music and Spotify catalog requests using the jukebox's own tokens.
 * AppleAsync and SpotifyAsync first match the path against a fixed pattern and rebuild the query
 * from an allowed-key list. They then pass the URL to FetchBodyAsync, which every catalog call in
 * the class uses. FetchBodyAsync answers from a five-minute, URL-keyed cache when it can;
 * otherwise it performs the GET, stores successful bodies and maps failures to JSON error results.
 * A Spotify 429 sets a cooldown that the Spotify entry points check before spending a request, and
 * one lock guards both the cache and the cooldown.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorreNex.Host.Catalog;
using TorreNex.Host.Player;

namespace TorreNex.Host.Music;

/// Serves the phone's music search. The jukebox relays a narrowly scoped
/// read-only path whitelist: search plus catalog reads, signed with the tokens
/// it already holds. Only the query parameters allowed for each service are
/// forwarded, each value capped.
public sealed partial class MusicProxy
{
    public bool AppleAvailable => apple.Available;
    /// <summary>
    /// Spotify counts as available only when it is connected and not waiting for an account
    /// sign-in.
    /// </summary>
    public bool SpotifyAvailable => spotify.Connected && !spotify.AccountRequired;

    /// <summary>
    /// Uses the configured storefront, falling back to "us" when the setting is missing or empty.
    /// </summary>
    private string Storefront => config["Apple:Storefront"] is { Length: > 0 } s ? s : "us";

    // Allowed paths. Anything outside these shapes is refused with no lookup at all.
    [GeneratedRegex(@"^(search|genres|charts|songs|(artists|albums|songs|music-videos)/[A-Za-z0-9.]{1,40}|artists/[A-Za-z0-9.]{1,40}/view/(top-songs|top-music-videos))$")]
    private static partial Regex ApplePath();
    /// <summary>
    /// Spotify ids allow letters and digits only, while Apple's also allow dots and a bare "songs"
    /// for ?ids= reads. "artists/abc123/top-tracks" passes; "artists/abc123/related-artists" and
    /// "me" do not.
    /// </summary>
    [GeneratedRegex(@"^(search|artists/[A-Za-z0-9]{1,40}(/top-tracks|/albums)?|albums/[A-Za-z0-9]{1,40}|tracks/[A-Za-z0-9]{1,40})$")]
    private static partial Regex SpotifyPath();

    private static readonly HashSet<string> AppleQuery = ["term", "types", "limit", "views",
        "include", "offset", "genre", "ids"];
    private static readonly HashSet<string> SpotifyQuery = ["q", "type", "limit", "market",
        "include_groups", "offset"];

    /// A five-minute cache makes retyping a term instant.
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);
    /// How long to hold off Spotify after a rate limit that names no wait of its own.
    private static readonly TimeSpan DefaultCooldown = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Size cap at which Remember starts evicting before it adds a new entry.
    /// </summary>
    private const int MaxCached = 300;

    /// <summary>
    /// Guards both _cache and _spotifyCooldownUntil; every read and write of either happens inside
    /// this lock.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by the full upstream URL, sorted query included. The stored time lets Cached reject
    /// entries older than CacheFor.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, string Body)> _cache = new();
    private DateTimeOffset _spotifyCooldownUntil;

    private readonly HttpClient http;
    private readonly AppleTokenService apple;
    private readonly SpotifyAuth spotify;
    private readonly IConfiguration config;
    private readonly ILogger<MusicProxy> log;

    public MusicProxy(HttpClient http, AppleTokenService apple, SpotifyAuth spotify,
        IConfiguration config, ILogger<MusicProxy> log)
    {
        this.http = http;
        this.apple = apple;
        this.spotify = spotify;
        this.config = config;
        this.log = log;
    }

    public async Task<IResult> AppleAsync(string path, IQueryCollection query, CancellationToken ct)
    {
        // Paths outside the pattern get a bare 404 before any token is fetched.
        if (!ApplePath().IsMatch(path)) return Results.NotFound();
        string token;
        try { token = await apple.GetDeveloperTokenAsync(ct); }
        catch (AppleTokenUnavailableException) { return Message("Apple Music isn't set up on this jukebox.", 503); }

        var url = $"https://api.music.apple.com/v1/catalog/{Uri.EscapeDataString(Storefront)}/{path}" + Query(query, AppleQuery);
        return await FetchAsync(url, token, "Apple Music", ct);
    }

    public async Task<IResult> SpotifyAsync(string path, IQueryCollection query, CancellationToken ct)
    {
        if (!SpotifyPath().IsMatch(path)) return Results.NotFound();
        var url = "https://api.spotify.com/v1/" + path + Query(query, SpotifyQuery);

        // A cached answer spends none of the rate limit.
        if (Cached(url) is { } cached) return Results.Content(cached, "application/json");

        // The cooldown check comes after the cache check, so cached searches still answer during a
        // cooldown.
        lock (_gate)
            if (DateTimeOffset.UtcNow < _spotifyCooldownUntil)
                return Message(CooldownMessage(_spotifyCooldownUntil), 429);

        if (spotify.AccountRequired)
            return Message("The jukebox isn't signed in to torreNex. Sign in on the jukebox in Settings.", 503);
        if (await spotify.GetAccessTokenAsync(ct) is not var (token, _))
            return Message("The jukebox isn't signed in to Spotify. Sign in on the jukebox in Settings.", 503);

        return await FetchAsync(url, token, "Spotify", ct);
    }

    private async Task<IResult> FetchAsync(string url, string token, string service, CancellationToken ct)
    {
        var (body, error) = await FetchBodyAsync(url, token, service, ct);
        return error ?? Results.Content(body!, "application/json");
    }

    /// One catalog GET through the cache. A Spotify rate limit starts the
    /// cooldown every later Spotify request checks.
    private async Task<(string? Body, IResult? Error)> FetchBodyAsync(string url, string token, string service, CancellationToken ct)
    {
        // A fresh cache hit returns before any network call, whichever service the URL belongs to.
        if (Cached(url) is { } cached) return (cached, null);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await http.SendAsync(req, ct);

            if (res.StatusCode == HttpStatusCode.TooManyRequests && service == "Spotify")
            {
                // A Retry-After header given in seconds sets the wait. A missing header, or one
                // given as a date (Delta is then null), falls back to 60 seconds.
                var wait = res.Headers.RetryAfter?.Delta ?? DefaultCooldown;
                DateTimeOffset until;
                // The end time is copied out under the lock, so the message uses the value this
                // call set.
                lock (_gate)
                    until = _spotifyCooldownUntil = DateTimeOffset.UtcNow + wait;
                log.LogWarning("Spotify rate limit: pausing phone searches for {Seconds}s.", (int)wait.TotalSeconds);
                return (null, Message(CooldownMessage(until), 429));
            }
            if (res.StatusCode == HttpStatusCode.NotFound)
                return (null, Message($"{service} doesn't have that.", 404));
            // Any other failure, including an Apple 429, becomes a 502 that carries the upstream
            // status.
            if (!res.IsSuccessStatusCode)
            {
                log.LogWarning("{Service} catalog call failed ({Status}).", service, (int)res.StatusCode);
                return (null, Message($"{service} didn't answer ({(int)res.StatusCode}). Try again.", 502));
            }

            var body = await res.Content.ReadAsStringAsync(ct);
            // Only successful bodies are cached, so an error is retried on the next request.
            Remember(url, body);
            return (body, null);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Network failures and timeouts (a TaskCanceledException without the caller's
            // cancellation) become a 502. A cancellation the caller asked for isn't caught and
            // propagates.
            return (null, Message($"Couldn't reach {service}. Is the jukebox online?", 502));
        }
    }

    /// The catalog read behind a phone pick: the id alone doesn't say whether
    /// it's a song or a video (they're separate Apple endpoints; Spotify has
    /// one), and the queue needs the real title. Goes through the same cache
    /// and cooldown as a phone search.
    public async Task<(CatalogTrack? Track, IResult? Error)> LookupTrackAsync(
        string source, string trackId, string kind, CancellationToken ct)
    {
        // The id is checked before any request, so only letters, digits and dots reach the
        // upstream URL.
        if (!TrackIdPattern().IsMatch(trackId))
            return (null, Message("That song isn't available.", 404));

        try
        {
            if (source == "apple")
            {
                var video = kind == "video";
                var token = await apple.GetDeveloperTokenAsync(ct);
                var url = $"https://api.music.apple.com/v1/catalog/{Uri.EscapeDataString(Storefront)}" +
                          $"/{(video ? "music-videos" : "songs")}/{trackId}";
                var (body, error) = await FetchBodyAsync(url, token, "Apple Music", ct);
                if (error is not null) return (null, error);

                // Only the first data entry is read. A missing name means the id resolved to
                // nothing usable and becomes a 404.
                var attrs = JsonNode.Parse(body!)?["data"]?.AsArray().FirstOrDefault()?["attributes"];
                var artist = attrs?["artistName"]?.GetValue<string>();
                var album = attrs?["albumName"]?.GetValue<string>();
                if (attrs?["name"]?.GetValue<string>() is not { } name)
                    return (null, Message("That song isn't available.", 404));
                var artwork = attrs?["artwork"]?["url"]?.GetValue<string>()?.Replace("{w}x{h}", "300x300") ?? "";
                return (new CatalogTrack("apple", trackId, video ? "video" : "song", name,
                    artist ?? "", album ?? "", artwork), null);
            }

            // Only the Spotify branch checks the shared cooldown. Any other source falls through
            // to the final 404.
            if (source == "spotify")
            {
                lock (_gate)
                    if (DateTimeOffset.UtcNow < _spotifyCooldownUntil)
                        return (null, Message(CooldownMessage(_spotifyCooldownUntil), 429));

                if (await spotify.GetAccessTokenAsync(ct) is not var (token, _))
                    return (null, Message("The jukebox isn't signed in to Spotify.", 503));

                // Spotify has a single track endpoint, so kind is ignored and every result is a
                // song.
                var (body, error) = await FetchBodyAsync($"https://api.spotify.com/v1/tracks/{trackId}", token, "Spotify", ct);
                if (error is not null) return (null, error);

                var t = JsonNode.Parse(body!);
                if (t?["name"]?.GetValue<string>() is not { } name)
                    return (null, Message("That song isn't available.", 404));
                var artist = string.Join(", ", (t["artists"]?.AsArray() ?? [])
                    .Select(x => x?["name"]?.GetValue<string>()).Where(x => x is not null));
                var album = t["album"];
                var art = (album?["images"]?.AsArray() ?? [])
                    .Select(i => (Url: i?["url"]?.GetValue<string>(), Width: i?["width"]?.GetValue<int?>() ?? 0))
                    .Where(i => i.Url is not null)
                    .OrderByDescending(i => i.Width)
                    .FirstOrDefault().Url ?? "";
                return (new CatalogTrack("spotify", trackId, "song", name, artist,
                    album?["name"]?.GetValue<string>() ?? "", art), null);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or FormatException or AppleTokenUnavailableException)
        {
            // Parse and token failures are logged, then reported the same way as an unavailable
            // song.
            log.LogWarning(ex, "Couldn't read {Source} track {Id}.", source, trackId);
        }
        return (null, Message("That song isn't available.", 404));
    }

    /// <summary>
    /// Allows 1–40 letters, digits or dots. AppleMissingAsync uses the same pattern and skips ids
    /// that fail it.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9.]{1,40}$")]
    private static partial Regex TrackIdPattern();

    /// Looks up an artist's picture in the Apple catalog by the artist's name.
    public async Task<string?> AppleArtistPictureAsync(string name, CancellationToken ct)
    {
        // Blank names, and names over 200 characters, are refused without a request.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200) return null;
        try
        {
            var token = await apple.GetDeveloperTokenAsync(ct);
            var url = $"https://api.music.apple.com/v1/catalog/{Uri.EscapeDataString(Storefront)}" +
                      $"/search?limit=5&term={Uri.EscapeDataString(name)}&types=artists";
            var (body, error) = await FetchBodyAsync(url, token, "Apple Music", ct);
            if (error is not null) return null;

            foreach (var item in JsonNode.Parse(body!)?["results"]?["artists"]?["data"]?.AsArray() ?? [])
            {
                var attrs = item?["attributes"];
                // The first result whose name ArtistNames.Same accepts decides the answer. It
                // returns that artist's 600x600 artwork, or null if there is none, without looking
                // further.
                if (attrs?["name"]?.GetValue<string>() is not { } hit || !ArtistNames.Same(hit, name)) continue;
                return attrs["artwork"]?["url"]?.GetValue<string>()?.Replace("{w}x{h}", "600x600");
            }
        }
        catch (Exception ex) when (ex is AppleTokenUnavailableException or JsonException or InvalidOperationException or FormatException) { }
        return null;
    }

    /// Builds a path's query string out of exactly the allowed parameters and
    /// drops the rest. Keys are sorted so a given search is one cache entry
    /// however the phone spelled it.
    private static string Query(IQueryCollection query, HashSet<string> allowed)
    {
        // For example, ?term=abba&limit=5&x=1 becomes ?limit=5&term=abba: the unlisted key is
        // dropped and the rest are sorted by ordinal key.
        var parts = query.Where(kv => allowed.Contains(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(Clip(kv.Value)))
            .ToList();
        return parts.Count == 0 ? "" : "?" + string.Join('&', parts);
    }

    /// <summary>
    /// Cuts each value to 200 characters. A repeated key's values are first joined with commas by
    /// StringValues.ToString.
    /// </summary>
    private static string Clip(Microsoft.Extensions.Primitives.StringValues v)
        => (v.ToString() is { Length: > 200 } s ? s[..200] : v.ToString());

    private string? Cached(string url)
    {
        // Stale entries count as misses here, but they stay in the dictionary until Remember
        // sweeps them.
        lock (_gate)
            return _cache.TryGetValue(url, out var hit) && DateTimeOffset.UtcNow - hit.At < CacheFor
                ? hit.Body : null;
    }

    private void Remember(string url, string body)
    {
        lock (_gate)
        {
            // Eviction runs only at the cap. Expired entries go first; if none were expired, the
            // single oldest goes, so 300 fresh entries lose the oldest to make room for the next.
            if (_cache.Count >= MaxCached)
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var k in _cache.Where(e => now - e.Value.At >= CacheFor).Select(e => e.Key).ToList())
                    _cache.Remove(k);
                if (_cache.Count >= MaxCached)
                    _cache.Remove(_cache.MinBy(e => e.Value.At).Key);
            }
            _cache[url] = (DateTimeOffset.UtcNow, body);
        }
    }

    private static string CooldownMessage(DateTimeOffset until)
    {
        // Rounds the remaining time up to whole minutes, with a minimum of one. 90 seconds left
        // gives 2 minutes, and 10 seconds or an already-passed time gives "1 minute".
        var minutes = Math.Max(1, (int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalMinutes));
        var unit = minutes == 1 ? "minute" : "minutes";
        return $"Spotify is limiting requests from this app right now. Try again in about {minutes} {unit}.";
    }

    /// <summary>
    /// Errors built here reach the phone as a JSON object with a single message property and the
    /// given status.
    /// </summary>
    private static IResult Message(string message, int status)
        => Results.Json(new { message }, statusCode: status);
}
