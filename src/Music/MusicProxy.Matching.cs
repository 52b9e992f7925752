/*
 * Matches and searches Apple Music and Spotify catalog tracks on top of FetchBodyAsync, so every
 * request here shares the phone proxy's response cache and Spotify cooldown. AppleMissingAsync
 * bulk-reads ids to find tracks the storefront no longer returns. FindAppleReplacementAsync
 * searches by base title and lead artist and ranks the results with MatchScore, which relies on
 * the BaseTitle and Key normalisation. The two search methods turn raw search JSON into
 * CatalogTrack lists. Token, fetch and JSON failures come back as null or an empty list rather
 * than as exceptions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorreNex.Host.Catalog;
using TorreNex.Host.Player;

namespace TorreNex.Host.Music;

public sealed partial class MusicProxy
{
    /// <summary>
    /// Edition words that mark a different recording. A result and the original must agree on each
    /// one, unless the original's album itself names it (see MatchScore).
    /// </summary>
    private static readonly string[] Versions = ["live", "acoustic", "karaoke", "instrumental", "demo", "remix", "a cappella"];

    /// Which of the given tracks Apple doesn't carry in this storefront
    /// anymore, via Apple's own bulk ?ids= read. Null means the check itself
    /// failed and the caller shouldn't act on a guess either way.
    public async Task<HashSet<string>?> AppleMissingAsync(IEnumerable<CatalogTrack> tracks, CancellationToken ct)
    {
        var missing = new HashSet<string>();
        try
        {
            var token = await apple.GetDeveloperTokenAsync(ct);
            // Only Apple tracks whose id has the accepted shape are checked. Grouping on Kind
            // sends videos and songs to their separate endpoints, so a video id is never read as a
            // song.
            foreach (var byKind in tracks.Where(t => t.Source == "apple" && TrackIdPattern().IsMatch(t.TrackId)).GroupBy(t => t.Kind == "video"))
            {
                var type = byKind.Key ? "music-videos" : "songs";
                // Duplicate ids are collapsed, and the rest are read at most 200 per request. For
                // example, 450 ids take three calls of 200, 200 and 50.
                foreach (var chunk in byKind.Select(t => t.TrackId).Distinct().Chunk(200))
                {
                    var url = $"https://api.music.apple.com/v1/catalog/{Uri.EscapeDataString(Storefront)}/{type}?ids={string.Join(',', chunk)}";
                    var (body, error) = await FetchBodyAsync(url, token, "Apple Music", ct);
                    // One failed chunk discards the whole result, so the caller never acts on a
                    // set that covers only some of the chunks.
                    if (error is not null) return null;
                    var found = JsonNode.Parse(body!)?["data"]?.AsArray()
                        .Select(d => d?["id"]?.GetValue<string>()).ToHashSet();
                    // Any requested id missing from the returned data counts as missing. When the
                    // body has no data array at all, found is null and the whole chunk counts as
                    // missing.
                    missing.UnionWith(chunk.Where(id => found is null || !found.Contains(id)));
                }
            }
            return missing;
        }
        catch (Exception ex) when (ex is AppleTokenUnavailableException or JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// An Apple song this jukebox's region can still play that is the same
    /// recording as `t`, found by searching its title and lead artist.
    public async Task<string?> FindAppleReplacementAsync(CatalogTrack t, CancellationToken ct)
    {
        // Only Apple tracks with a title can be searched for; anything else has no replacement.
        if (t.Source != "apple" || string.IsNullOrWhiteSpace(t.Title)) return null;
        try
        {
            var token = await apple.GetDeveloperTokenAsync(ct);
            var type = t.Kind == "video" ? "music-videos" : "songs";
            // The lead credit only; a "feat." credit would pull up other recordings sharing the feature.
            var term = $"{BaseTitle(t.Title)} {ArtistNames.Lead(t.Artist)}";
            if (term.Length > 200) term = term[..200];
            var url = $"https://api.music.apple.com/v1/catalog/{Uri.EscapeDataString(Storefront)}/search?limit=25&types={type}&term={Uri.EscapeDataString(term)}";
            var (body, error) = await FetchBodyAsync(url, token, "Apple Music", ct);
            if (error is not null) return null;

            string? best = null;
            // Because bestScore starts at zero, a result scoring 0 (not the same recording) is
            // never picked. The strict > keeps the earliest of equally scored results, in Apple's
            // search order.
            var bestScore = 0;
            foreach (var r in JsonNode.Parse(body!)?["results"]?[type]?["data"]?.AsArray() ?? [])
            {
                var id = r?["id"]?.GetValue<string>();
                var attrs = r?["attributes"];
                var name = attrs?["name"]?.GetValue<string>();
                var artist = attrs?["artistName"]?.GetValue<string>();
                // The track's own id is skipped, so the original is never offered as its own
                // replacement.
                if (id is null || id == t.TrackId || name is null || artist is null) continue;
                // A missing playParams is taken to mean the result can't be streamed in this
                // region.
                if (attrs?["playParams"] is null) continue; // not playable here
                var score = MatchScore(t, name, artist, attrs["albumName"]?.GetValue<string>());
                if (score > bestScore) (best, bestScore) = (id, score);
            }
            return best;
        }
        catch (Exception ex) when (ex is AppleTokenUnavailableException or JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// How closely an Apple result matches the track a jukebox asked for:
    /// 0 means "not even the same recording" (different lead artist, different
    /// title, different version); above that, how much of the original the
    /// match shares.
    internal static int MatchScore(CatalogTrack t, string name, string artist, string? album)
    {
        // Lead artist and base title must agree first. For example, "Yesterday (2009 Remaster)"
        // and "Yesterday" both reduce to "yesterday" and pass.
        if (!ArtistNames.Same(ArtistNames.Lead(artist), ArtistNames.Lead(t.Artist))) return 0;
        if (Key(BaseTitle(name)) != Key(BaseTitle(t.Title))) return 0;
        foreach (var word in Versions)
            if (Contains(name, word) != Contains(t.Title, word) && !Contains(t.Album, word)) return 0;

        // A score of 2 means the same recording. Add one for an identical full title and one for
        // the same base album title. "Yesterday" against "Yesterday (2009 Remaster)" gets no title
        // point, so matching albums give 3.
        var score = 2;
        if (Key(name) == Key(t.Title)) score++;
        if (album is not null && Key(BaseTitle(album)) == Key(BaseTitle(t.Album))) score++;
        return score;
    }

    /// Word-bounded and case-insensitive.
    private static bool Contains(string text, string word)
        => Regex.IsMatch(text, @"\b" + Regex.Escape(word) + @"\b", RegexOptions.IgnoreCase);

    /// The title up to its own edition: "(2014 Remaster)", "- 2011 Remastered"
    /// and friends are metadata, not part of the song's name.
    internal static string BaseTitle(string title)
    {
        // Each bracketed group becomes a space, then a spaced-dash edition tail is dropped. "Song
        // (Live) - 2011 Remastered" ends as "Song" after trimming.
        var t = Brackets().Replace(title, " ");
        // The tail needs a spaced dash and one of the listed words, so "Song - Part 2" is kept
        // whole.
        t = VersionSuffix().Replace(t, "");
        return t.Trim();
    }

    /// <summary>
    /// Builds the comparison key: lower-cased, "&amp;" spelled "and", and everything but letters
    /// and digits removed. "Rock &amp; Roll!" and "rock and roll" both become "rockandroll".
    /// </summary>
    private static string Key(string s)
        => NonAlnum().Replace(s.ToLowerInvariant().Replace("&", "and"), "");

    [GeneratedRegex(@"\s*[\(\[][^\)\]]*[\)\]]")]
    private static partial Regex Brackets();
    [GeneratedRegex(@"\s+-\s+.*\b(remaster(ed)?|version|edit|mix|mono|stereo)\b.*$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionSuffix();
    [GeneratedRegex(@"[^\p{L}\p{N}]")]
    private static partial Regex NonAlnum();

    /// Searches Apple Music's catalog for songs.
    public async Task<IReadOnlyList<CatalogTrack>> SearchAppleSongsAsync(string term, int limit, CancellationToken ct)
    {
        // Blank terms return nothing without a request.
        if (string.IsNullOrWhiteSpace(term)) return [];
        if (term.Length > 200) term = term[..200];
        try
        {
            var token = await apple.GetDeveloperTokenAsync(ct);
            // The limit is clamped to 1–25, so 0 asks for one result and 100 asks for 25.
            var url = $"https://api.music.apple.com/v1/catalog/{Uri.EscapeDataString(Storefront)}/search" +
                      $"?limit={Math.Clamp(limit, 1, 25)}&types=songs&term={Uri.EscapeDataString(term)}";
            var (body, error) = await FetchBodyAsync(url, token, "Apple Music", ct);
            // A failed fetch reads as no results rather than as an error.
            if (error is not null) return [];

            var found = new List<CatalogTrack>();
            foreach (var item in JsonNode.Parse(body!)?["results"]?["songs"]?["data"]?.AsArray() ?? [])
            {
                var attrs = item?["attributes"];
                var id = item?["id"]?.GetValue<string>();
                if (id is null || attrs?["name"]?.GetValue<string>() is not { } title) continue;
                // No playParams means the recording can't be streamed in this jukebox's Apple Music region.
                if (attrs?["playParams"] is null) continue;
                // The artwork template "{w}x{h}" is fixed at 300x300. A missing artist, album or
                // artwork becomes an empty string.
                found.Add(new CatalogTrack("apple", id, "song", title,
                    attrs?["artistName"]?.GetValue<string>() ?? "",
                    attrs?["albumName"]?.GetValue<string>() ?? "",
                    attrs?["artwork"]?["url"]?.GetValue<string>()?.Replace("{w}x{h}", "300x300") ?? ""));
            }
            return found;
        }
        catch (Exception ex) when (ex is AppleTokenUnavailableException or JsonException or InvalidOperationException or FormatException) { return []; }
    }

    /// Searches Spotify's catalog for songs; refuses outright while Spotify is
    /// rate-limiting rather than pile another request on top.
    public async Task<IReadOnlyList<CatalogTrack>> SearchSpotifySongsAsync(string term, int limit, CancellationToken ct)
    {
        // Returns nothing when Spotify isn't connected or needs an account. It also returns
        // nothing while the cooldown set by an earlier 429 in FetchBodyAsync is running, which is
        // checked under _gate.
        if (string.IsNullOrWhiteSpace(term) || !SpotifyAvailable) return [];
        if (term.Length > 200) term = term[..200];
        lock (_gate)
            if (DateTimeOffset.UtcNow < _spotifyCooldownUntil) return [];
        try
        {
            if (await spotify.GetAccessTokenAsync(ct) is not var (token, _)) return [];
            var url = $"https://api.spotify.com/v1/search?limit={Math.Clamp(limit, 1, 25)}&type=track&q={Uri.EscapeDataString(term)}";
            var (body, error) = await FetchBodyAsync(url, token, "Spotify", ct);
            if (error is not null) return [];

            var found = new List<CatalogTrack>();
            foreach (var t in JsonNode.Parse(body!)?["tracks"]?["items"]?.AsArray() ?? [])
            {
                var id = t?["id"]?.GetValue<string>();
                if (id is null || t?["name"]?.GetValue<string>() is not { } title) continue;
                // All credited artists are joined with commas, and unnamed entries are skipped.
                var artist = string.Join(", ", (t?["artists"]?.AsArray() ?? []).Select(x => x?["name"]?.GetValue<string>()).Where(x => x is not null));
                // Takes the widest album image. Images without a width count as 0, and no image at
                // all gives an empty string.
                var art = (t?["album"]?["images"]?.AsArray() ?? [])
                    .Select(i => (Url: i?["url"]?.GetValue<string>(), Width: i?["width"]?.GetValue<int?>() ?? 0))
                    .Where(i => i.Url is not null)
                    .OrderByDescending(i => i.Width)
                    .FirstOrDefault().Url ?? "";
                found.Add(new CatalogTrack("spotify", id, "song", title, artist,
                    t?["album"]?["name"]?.GetValue<string>() ?? "", art));
            }
            return found;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return []; }
    }
}
