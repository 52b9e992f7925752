/*
 * Reads a SQLite database, opened read-only, into a catalog snapshot with flat playlist entries,
 * and separately reads play counts. Read groups MusicCatalog rows by numeric CatalogID and
 * attaches each group to the CatalogItems row with the same ID. It then builds the genre list from
 * the artists that were kept. Both public methods share the Track and Str helpers, so the column
 * indexes passed to Track must match each SELECT's column order. Each call opens and disposes its
 * own connection, and nothing persists between calls.
 */
using Microsoft.Data.Sqlite;

namespace TorreNex.Host.Catalog;

/// <summary>
/// One instance per playlist row, so a playlist appears as its name repeated across entries rather
/// than as a nested list.
/// </summary>
public sealed record V1PlaylistTrack(string Playlist, CatalogTrack Track);

public static class V1Import
{
    public static (CatalogSnapshot Snapshot, List<V1PlaylistTrack> Playlists) Read(string path)
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly
        };
        using var connection = new SqliteConnection(csb.ToString());
        connection.Open();

        var tracksById = new Dictionary<long, List<CatalogTrack>>();
        using (var command = new SqliteCommand("SELECT CatalogID, MusicSource, TrackID, Artist, TrackName, AlbumName, AlbumCoverPath, TrackType FROM MusicCatalog ORDER BY TrackName", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Rows are skipped when the CatalogID text is not an integer or the TrackID is
                // NULL or empty, since Str maps NULL to "".
                if (!long.TryParse(Str(reader, 0), out var catalogId) || Str(reader, 2).Length == 0)
                    continue;

                // Within each group, tracks keep the ORDER BY TrackName order of the query.
                if (!tracksById.TryGetValue(catalogId, out var tracks))
                    tracksById[catalogId] = tracks = [];

                tracks.Add(Track(reader, 1, 2, 3, 4, 5, 6, 7));
            }
        }

        var artists = new List<CatalogArtist>();
        using (var command = new SqliteCommand("SELECT ID, CoverName, Genre, ImageURL FROM CatalogItems", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                // Items without any tracks are left out, and track groups with no matching item
                // are never attached to an artist.
                if (!tracksById.TryGetValue(id, out var tracks))
                    continue;

                artists.Add(new CatalogArtist(id, Str(reader, 1), Str(reader, 2), Str(reader, 3), tracks));
            }
        }

        var playlists = new List<V1PlaylistTrack>();
        using (var command = new SqliteCommand("SELECT PlaylistName, MusicSource, TrackID, Artist, TrackName, AlbumName, AlbumCoverPath, TrackType FROM Playlists ORDER BY PlaylistName, ID", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Rows need both a playlist name and a track ID. Ordering by name and then ID
                // keeps each playlist's entries together and in ID order.
                if (Str(reader, 0).Length != 0 && Str(reader, 2).Length != 0)
                    playlists.Add(new V1PlaylistTrack(Str(reader, 0), Track(reader, 1, 2, 3, 4, 5, 6, 7)));
            }
        }

        // Empty genres are dropped and case variants collapse to the first one seen, so "Rock",
        // "rock", "Jazz" gives ["Jazz", "Rock"].
        var genres = artists
            .Select(a => a.Genre)
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return (new CatalogSnapshot(genres, artists), playlists);
    }

    // v1's local play history lives in the same per-user database as the catalog.
    // Only rows with a positive play count are imported. Read-only and column-tolerant:
    // LastPlayDT may be absent, and everything else maps onto the catalog columns.
    public static List<V1PlayCount> ReadPlayCounts(string path)
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly
        };
        using var connection = new SqliteConnection(csb.ToString());
        connection.Open();

        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // table_info yields one row per column, with the name at index 1. A missing table yields
        // no rows, so the method returns an empty list.
        using (var command = new SqliteCommand("PRAGMA table_info(TrackPlayHistory)", connection))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                columns.Add(reader.GetString(1));
        if (!columns.Contains("PlayCount") || !columns.Contains("TrackID"))
            return [];

        // Selecting NULL keeps the column at index 8 present, so V1Date returns null for it.
        var lastPlayExpr = columns.Contains("LastPlayDT") ? "LastPlayDT" : "NULL";
        var rows = new List<V1PlayCount>();
        using var cmd = new SqliteCommand(
            "SELECT MusicSource, TrackID, Artist, TrackName, AlbumName, AlbumCoverPath, TrackType, " +
            "PlayCount, " + lastPlayExpr + " FROM TrackPlayHistory", connection);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Index 7 is PlayCount because Track uses indexes 0 to 6. Counts that fail to parse as
            // int, or are zero or negative, are skipped.
            if (Str(r, 1).Length == 0 || !int.TryParse(Str(r, 7), out var plays) || plays <= 0)
                continue;
            rows.Add(new V1PlayCount(Track(r, 0, 1, 2, 3, 4, 5, 6), plays, V1Date(r, 8)));
        }
        return rows;
    }

    public sealed record V1PlayCount(CatalogTrack Track, int Plays, DateTimeOffset? LastPlayedUtc);

    // Windows Ticks stored as an INTEGER, or a date/time string.
    private static DateTimeOffset? V1Date(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        var value = r.GetValue(i);
        // Only integers strictly between 0 and DateTime.MaxValue.Ticks are read as local-time
        // ticks. Every other value is parsed as invariant-culture text, assuming local time, and a
        // failed parse gives null.
        if (value is long ticks && ticks > 0 && ticks < DateTime.MaxValue.Ticks)
            return new DateTimeOffset(DateTime.SpecifyKind(new DateTime(ticks), DateTimeKind.Local));
        return DateTimeOffset.TryParse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var d)
            ? d : null;
    }

    private static CatalogTrack Track(SqliteDataReader r, int source, int id, int artist, int title, int album, int art, int type)
    {
        // Any TrackType containing "video", in any case, becomes "video". Everything else,
        // including an empty value, becomes "song". The source is lowercased.
        var kind = Str(r, type).Contains("video", StringComparison.OrdinalIgnoreCase) ? "video" : "song";
        return new CatalogTrack(Str(r, source).ToLowerInvariant(), Str(r, id), kind, Str(r, title), Str(r, artist), Str(r, album), Str(r, art));
    }

    /// <summary>
    /// NULL becomes "" and any other value is converted with ToString, so callers can test Length
    /// instead of checking for null.
    /// </summary>
    private static string Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetValue(i).ToString() ?? "";
}
