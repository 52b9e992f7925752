using Microsoft.Data.Sqlite;

namespace TorreNex.Host.Dev;

/// <summary>
/// One track of the V1 database: where it came from, what it is, and which catalogue genre or
/// playlist listed it.
/// </summary>
public sealed record V1Track(string Source, string TrackId, string Artist, string Title, string Album, string List);

/// <summary>
/// The V1 catalogue, read live from the V1 database.
/// </summary>
/// <remarks>
/// Development builds only: this exposes a user database, so nothing is mapped in production.
/// </remarks>
public static class V1Catalog
{
    /// <summary>Every V1 catalogue row and playlist row with a track ID.</summary>
    public static void MapV1CatalogEndpoint(this WebApplication app)
    {
        // Outside development the route is never registered, so the path simply does not exist.
        if (!app.Environment.IsDevelopment()) return;

        app.MapGet("/api/dev/v1-tracks", (IConfiguration config) =>
        {
            var path = config["V1:DatabasePath"];
            // Answered with 503 rather than an error, so a missing or unset path reads as an
            // unavailable dependency.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return Results.Problem($"V1:DatabasePath not set or not found ('{path}').", statusCode: 503);
            return Results.Ok(Read(path));
        });
    }

    private static List<V1Track> Read(string path)
    {
        // Read-only: V1 is the user's live library. Never write.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString();
        using var connection = new SqliteConnection(connectionString);
        connection.Open();

        // Catalogue rows and playlist rows both hold tracks; the List column says which one each came from.
        using var command = new SqliteCommand(
            """
            SELECT MusicSource, TrackID, Artist, TrackName, AlbumName, 'Catalog: ' || Genre FROM MusicCatalog
            UNION ALL
            SELECT MusicSource, TrackID, Artist, TrackName, AlbumName, 'Playlist: ' || PlaylistName FROM Playlists
            """,
            connection);
        using var reader = command.ExecuteReader();
        // NULL columns become empty strings, so every field of V1Track is non-null.
        string S(int i) => reader.IsDBNull(i) ? "" : reader.GetString(i);
        var tracks = new List<V1Track>();
        while (reader.Read())
        {
            // Rows without a track ID are skipped, since nothing could be requested from them.
            if (S(1).Length == 0) continue;
            // Source is lower-cased so values differing only in case compare equal; other columns
            // keep their case.
            tracks.Add(new V1Track(S(0).ToLowerInvariant(), S(1), S(2), S(3), S(4), S(5)));
        }
        return tracks;
    }
}
