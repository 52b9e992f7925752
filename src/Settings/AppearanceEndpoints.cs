/*
 * Stores and serves one shared appearance document, a JSON object kept as raw text in the catalog
 * store's state under a single key, and reads legacy v1 appearance rows from a SQLite file. GET,
 * PUT and DELETE under /api/appearance read, replace and clear that stored text. GET /v1 opens the
 * database named by configuration and translates matching rows into v2 keys through a fixed lookup
 * table. Nothing is written back to the v1 database.
 */
using TorreNex.Host.Catalog;
using Microsoft.Data.Sqlite;
using static TorreNex.Host.Panel.ScreenAccess;

namespace TorreNex.Host.Settings;

/// <summary>
/// Shared appearance/theme settings and torreNex v1 migration.
/// </summary>
public static class AppearanceEndpoints
{
    /// <summary>
    /// Single state key shared by all three endpoints that touch the stored JSON.
    /// </summary>
    private const string Key = "appearance";

    /// <summary>The v1 settings that map onto the v2 appearance keys.</summary>
    private static readonly Dictionary<(string Section, string Setting), string> V1Map = new()
    {
        [("BrowseCarousel", "BackColor")] = "bgColor1",
        [("BrowseCarousel", "BackColor2")] = "bgColor2",
        [("BrowseCarousel", "BackGradientStyle")] = "bgStyle",
        [("BrowseCarousel", "ItemSize")] = "tileSize",
        [("BrowseCarousel", "FontSize")] = "tileNameSize",
        [("BrowseCarousel", "FontColor")] = "tileNameColor",
        [("BrowseCarousel", "HeaderText")] = "headerText",
        [("BrowseCarousel", "ItemBorderColor")] = "tileBorderColor",
        [("BrowseCarousel", "ItemBorderSize")] = "tileBorderWidth",
        [("BrowseCarousel", "ItemRadius")] = "tileRadius",
        [("BrowseCarousel", "ItemBackColor")] = "tileNameBg",
        [("BrowseCarousel", "GenreBorderColor")] = "genreBorderColor",
        [("BrowseCarousel", "GenreFontSize")] = "genreFontSize",
        [("BrowseCarousel", "GenreFontColor")] = "genreTextColor",
        [("BrowseCarousel", "GenreBackColor")] = "genreBg",
        [("BrowseCarousel", "GenreBold")] = "genreBold",
        [("BrowseCarousel", "GenreFont")] = "fontFamily",
        [("BrowseCarousel", "ArtistImageCheckBox")] = "showArtistPhoto",
        [("BrowseCarousel", "ImageOpacityNum")] = "photoOpacity",
        [("Visualization", "Color1")] = "vizColor1",
        [("Visualization", "Color2")] = "vizColor2",
        [("Visualization", "Bars")] = "vizBars",
    };

    /// <summary>Maps the appearance endpoints under /api/appearance.</summary>
    public static void MapAppearanceEndpoints(this WebApplication app)
    {
        // Limit in characters of the decoded body, not bytes: 16 × 1024 = 16384.
        const int MaxLength = 16 * 1024;
        var group = app.MapGroup("/api/appearance").LocalOrScreen();

        // When the store returns null for the key, an empty object {} is served.
        group.MapGet("/", (CatalogStore store) =>
            Results.Content(store.GetState(Key) ?? "{}", "application/json"));

        group.MapPut("/", async (HttpRequest req, CatalogStore store) =>
        {
            using var reader = new StreamReader(req.Body);
            var body = await reader.ReadToEndAsync();
            // The size check runs only after the whole body has been read.
            if (body.Length > MaxLength)
                return Results.BadRequest(new { error = "Appearance settings are too large." });
            // Ensure it parses as a JSON object before storing it.
            try
            {
                // Arrays, scalars and the literal null all fail this test, since Parse returns
                // null for "null". An empty body makes Parse throw, so every case ends in the same
                // 400 response.
                if (System.Text.Json.Nodes.JsonNode.Parse(body) is not System.Text.Json.Nodes.JsonObject)
                    throw new System.Text.Json.JsonException();
            }
            catch (System.Text.Json.JsonException)
            {
                return Results.BadRequest(new { error = "Appearance settings must be a JSON object." });
            }
            // The original text is stored as sent, not the parsed node, so whitespace and key
            // order are kept.
            store.SetState(Key, body);
            return Results.NoContent();
        });

        group.MapDelete("/", (CatalogStore store) =>
        {
            // Null is stored here, so a later GET falls back to {}.
            store.SetState(Key, null);
            return Results.NoContent();
        });

        group.MapGet("/v1", (IConfiguration config) =>
        {
            var path = config["V1:DatabasePath"];
            // Returns 404 when the path is unset, the file is missing, or no rows matched the map.
            var result = path is not null && File.Exists(path) ? ReadV1(path) : null;
            return result is { Count: > 0 }
                ? Results.Ok(result)
                : Results.NotFound(new { error = "No torreNex v1 appearance settings found on this PC." });
        });
    }

    /// <summary>Reads torreNex v1's appearance settings into v2's key shape.</summary>
    private static Dictionary<string, string> ReadV1(string path)
    {
        var values = new Dictionary<string, string>();
        try
        {
            // Read-only mode means the legacy file is only queried, never changed.
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
            }.ToString();

            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = new SqliteCommand(
                "SELECT iControl, ControlFunction, ControlValue FROM AppearanceSetting", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Rows with a null in any of the three columns are skipped.
                if (reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2)) continue;
                // Only pairs present in V1Map are kept. If two rows share a pair, the later row's
                // value replaces the earlier one.
                if (V1Map.TryGetValue((reader.GetString(0), reader.GetString(1)), out var key))
                    values[key] = reader.GetString(2).Trim();
            }
        }
        catch (SqliteException)
        {
        }
        // A SqliteException, such as a missing table, ends the read, and any values gathered
        // before it are still returned.
        return values;
    }
}
