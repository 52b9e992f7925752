// Stand-in for the Apple Music catalogue API (api.music.apple.com/v1/catalog/...) and Spotify's token
// endpoint (accounts.spotify.com/api/token), reached through the tunnel. Apple's answers come from
// catalog.json: searches match every word of the term against title and artist, ignoring case.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorreNex.StandIns;

/// <summary>The data in catalog.json.</summary>
public sealed record Catalog(Catalog.AppleData Apple)
{
    public sealed record AppleData(List<AppleItem> Songs, List<AppleItem> MusicVideos, List<AppleArtist> Artists);
    /// <summary>A song or video. Replaces names the retired ids it is the re-issue of; being no entry's id, they answer 404.</summary>
    public sealed record AppleItem(string Id, string Name, string Artist, string? Album, string Artwork, bool Playable, List<string>? Replaces);
    public sealed record AppleArtist(string Id, string Name, string Artwork);

    public static Catalog Load(string path) => JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path),
        new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })
        ?? throw new InvalidDataException($"{path} is empty.");

    /// <summary>True when every word of the term starts a word of one of the fields.</summary>
    public static bool Matches(string term, params string[] fields)
    {
        var have = fields.SelectMany(Words).ToList();
        var want = Words(term);
        return want.Length > 0 && want.All(w => have.Any(h => h.StartsWith(w, StringComparison.Ordinal)));
    }

    private static string[] Words(string text)
        => Regex.Split(text.ToLowerInvariant().Replace("&", " and ").Replace("'", "").Replace("\u2019", ""), @"[^\p{L}\p{N}]+")
            .Where(w => w.Length > 0).ToArray();
}

/// <summary>Maps the Apple Music and Spotify accounts routes.</summary>
public static class CatalogEndpoints
{
    public static RouteGroupBuilder MapAppleStandIn(this WebApplication app)
    {
        var apple = app.Services.GetRequiredService<Catalog>().Apple;
        // Any non-empty Bearer value passes here, whereas Apple's catalogue API also checks the
        // developer token itself and answers 401 to one it rejects.
        var catalog = app.MapGroup("/v1/catalog/{storefront}").AddEndpointFilter(async (c, next) =>
            HasBearer(c.HttpContext) ? await next(c) : Results.StatusCode(401));

        catalog.MapGet("/search", (string storefront, string? term, string? types, int? limit) =>
        {
            if (string.IsNullOrWhiteSpace(term) || string.IsNullOrWhiteSpace(types))
                return AppleError(400, "Invalid Parameter Value", "term and types are required.");
            var take = Math.Clamp(limit ?? 5, 1, 25);
            var results = new Dictionary<string, object>();
            foreach (var type in types.Split(',', StringSplitOptions.TrimEntries).Distinct())
            {
                // Apple leaves out a type that found nothing.
                var data = type switch
                {
                    "songs" => Find(apple.Songs, storefront, type, term, take),
                    "music-videos" => Find(apple.MusicVideos, storefront, type, term, take),
                    "artists" => apple.Artists.Where(a => Catalog.Matches(term, a.Name)).Take(take)
                        .Select(a => Artist(a, storefront)).ToList(),
                    _ => [],
                };
                if (data.Count > 0)
                    results[type] = new { href = $"/v1/catalog/{storefront}/search?term={Uri.EscapeDataString(term)}&types={type}", data };
            }
            return Results.Ok(new { results });
        });

        foreach (var (type, items) in new[] { ("songs", apple.Songs), ("music-videos", apple.MusicVideos) })
        {
            catalog.MapGet($"/{type}/{{id}}", (string storefront, string id) =>
                items.FirstOrDefault(i => i.Id == id) is { } item
                    ? Results.Ok(new { data = new[] { Item(item, storefront, type) } })
                    : AppleError(404, "Resource Not Found", $"No {type} with id {id}."));
            // Ids it doesn't know (retired ones included) are simply left out.
            catalog.MapGet($"/{type}", (string storefront, string? ids) =>
                string.IsNullOrWhiteSpace(ids)
                    ? AppleError(400, "Missing Parameter", "ids is required.")
                    : Results.Ok(new { data = ids.Split(',', StringSplitOptions.TrimEntries).Distinct()
                        .Select(id => items.FirstOrDefault(i => i.Id == id)).OfType<Catalog.AppleItem>()
                        .Select(i => Item(i, storefront, type)) }));
        }
        return catalog;
    }

    /// <summary>POST /api/token, refresh_token grant only: a fresh access token for any refresh token.</summary>
    public static RouteGroupBuilder MapSpotifyAccountsStandIn(this WebApplication app)
    {
        var accounts = app.MapGroup("/api");
        accounts.MapPost("/token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            string? Field(string name) => form?[name].ToString() is { Length: > 0 } v ? v : null;
            if (Field("grant_type") is { } grant && grant != "refresh_token")
                return Results.Json(new { error = "unsupported_grant_type", error_description = $"grant_type {grant} isn't supported" }, statusCode: 400);
            if (Field("grant_type") is null || Field("refresh_token") is null || Field("client_id") is null)
                return Results.Json(new { error = "invalid_grant", error_description = "grant_type, refresh_token and client_id are required" }, statusCode: 400);
            // Any refresh token gets a fresh access token here, whereas Spotify refuses an unknown
            // or revoked refresh token with invalid_grant.
            return Results.Ok(new { access_token = "standin." + Accounts.NewToken(), token_type = "Bearer", expires_in = 3600 });
        });
        return accounts;
    }

    private static bool HasBearer(HttpContext ctx)
        => ctx.Request.Headers.Authorization.ToString() is var h
           && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && h[7..].Trim().Length > 0;

    private static List<object> Find(List<Catalog.AppleItem> items, string storefront, string type, string term, int take)
        => items.Where(i => Catalog.Matches(term, i.Name, i.Artist)).Take(take).Select(i => Item(i, storefront, type)).ToList();

    /// <summary>A song or music video resource; playParams only when it can be played here.</summary>
    private static object Item(Catalog.AppleItem i, string storefront, string type) => new
    {
        id = i.Id,
        type,
        href = $"/v1/catalog/{storefront}/{type}/{i.Id}",
        attributes = new
        {
            name = i.Name,
            artistName = i.Artist,
            albumName = i.Album,
            artwork = new { url = i.Artwork, width = 3000, height = 3000 },
            playParams = i.Playable ? new { id = i.Id, kind = type == "songs" ? "song" : "musicVideo" } : null,
        },
    };

    private static object Artist(Catalog.AppleArtist a, string storefront) => new
    {
        id = a.Id,
        type = "artists",
        href = $"/v1/catalog/{storefront}/artists/{a.Id}",
        attributes = new { name = a.Name, artwork = new { url = a.Artwork, width = 2400, height = 2400 } },
    };

    private static IResult AppleError(int status, string title, string detail)
        => Results.Json(new { errors = new[] { new { status = status.ToString(), title, detail } } }, statusCode: status);
}
