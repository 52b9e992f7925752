/*
 * Provides test doubles shared by the host tests. There is a clock that is moved by hand, an
 * entitlement set that grants nothing, and an HTTP handler that replays scripted replies in order
 * while recording each request. There is also a builder for a small SQLite database in the v1
 * table layout, filled with fixed rows. Tests hand these to the services they build directly, in
 * place of the real clock, licence, network and old database.
 */
using System.Net;
using Microsoft.Data.Sqlite;
using TorreNex.Host.Account;

namespace TorreNex.Host.Tests;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Tests move time by adding to Now, for example _clock.Now += TimeSpan.FromMinutes(59).
    /// GetUtcNow returns the value as set, with whatever offset it has.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>The free plan: no Pro feature is granted, as on every machine without a licence.</summary>
internal sealed class FreePlan : IEntitlements
{
    /// <summary>
    /// Has is always false, so every Pro check fails, and an endpoint guarded by one answers 403.
    /// </summary>
    public bool Has(ProFeature feature) => false;
}

/// <summary>Answers each request with the next of the given replies, and keeps what was asked.</summary>
internal sealed class ScriptedHandler(params Func<HttpResponseMessage>[] replies) : HttpMessageHandler
{
    /// <summary>
    /// Each entry is the request URI, a space and the body, and the body is empty when the request
    /// has no content.
    /// </summary>
    public List<string> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The request is recorded before the count is checked. With two replies, the first call
        // uses replies[0], the second uses replies[1], and a third call is still logged before it
        // throws HttpRequestException.
        Requests.Add(request.RequestUri + " " + (request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        if (Requests.Count > replies.Length) throw new HttpRequestException("No more replies.");
        // Each reply is a factory, so every call gets its own new HttpResponseMessage.
        return replies[Requests.Count - 1]();
    }

    /// <summary>
    /// Wraps the given text as UTF-8 content with the application/json media type.
    /// </summary>
    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}

/// <summary>A small torreNex v1 database: two artists, a playlist, play counts and settings.</summary>
internal static class V1Database
{
    /// <summary>
    /// Writes v1.db into the folder and returns its path. The folder must not already hold these
    /// tables, because a plain CREATE TABLE fails when a table exists.
    /// </summary>
    public static string Create(string folder)
    {
        var path = Path.Combine(folder, "v1.db");
        using var con = new SqliteConnection("Data Source=" + path);
        con.Open();
        // Every play-history row gets this same LastPlayDT, stored as DateTime ticks.
        var ticks = new DateTime(2024, 5, 1, 20, 0, 0).Ticks;
        // Several rows differ on purpose. MusicSource is 'Apple' in one row and 'apple' in the
        // others, history track '999' has no catalogue or playlist row, and track '300' has an
        // empty album and cover in its history row.
        using var cmd = new SqliteCommand($"""
            CREATE TABLE CatalogItems (ID INTEGER, CoverName TEXT, Genre TEXT, ImageURL TEXT);
            CREATE TABLE MusicCatalog (CatalogID TEXT, MusicSource TEXT, TrackID TEXT, Artist TEXT, TrackName TEXT,
                AlbumName TEXT, AlbumCoverPath TEXT, TrackType TEXT, Genre TEXT);
            CREATE TABLE Playlists (ID INTEGER, PlaylistName TEXT, MusicSource TEXT, TrackID TEXT, Artist TEXT,
                TrackName TEXT, AlbumName TEXT, AlbumCoverPath TEXT, TrackType TEXT);
            CREATE TABLE TrackPlayHistory (MusicSource TEXT, TrackID TEXT, Artist TEXT, TrackName TEXT, AlbumName TEXT,
                AlbumCoverPath TEXT, TrackType TEXT, PlayCount INTEGER, LastPlayDT INTEGER);
            CREATE TABLE cvSettings (SpotifyClientId TEXT, SonosEnabled INTEGER);
            CREATE TABLE AppearanceSetting (iControl TEXT, ControlFunction TEXT, ControlValue TEXT);
            INSERT INTO CatalogItems VALUES (7, 'ABBA', 'Pop', 'https://img/abba'), (8, 'Mariah Carey', 'Christmas', 'https://img/mc');
            INSERT INTO MusicCatalog VALUES
                ('7', 'Apple', '100', 'ABBA', 'Waterloo', 'Waterloo', 'https://art/100', 'Song', 'Pop'),
                ('7', 'apple', '101', 'ABBA', 'SOS', 'ABBA', 'https://art/101', 'Music Video', 'Pop'),
                ('8', 'apple', '300', 'Mariah Carey', 'All I Want for Christmas Is You', 'Merry Christmas', 'https://art/300', 'Song', 'Christmas');
            INSERT INTO Playlists VALUES
                (2, 'Friday', 'apple', '101', 'ABBA', 'SOS', 'ABBA', 'https://art/101', 'Music Video'),
                (3, 'Friday', 'apple', '100', 'ABBA', 'Waterloo', 'Waterloo', 'https://art/100', 'Song');
            INSERT INTO TrackPlayHistory VALUES
                ('apple', '100', 'ABBA', 'Waterloo', 'Waterloo', 'https://art/100', 'Song', 5, {ticks}),
                ('apple', '101', 'ABBA', 'SOS', 'ABBA', 'https://art/101', 'Music Video', 9, {ticks}),
                ('apple', '300', 'Mariah Carey', 'All I Want for Christmas Is You', '', '', 'Song', 50, {ticks}),
                ('apple', '999', 'Nobody', 'Gone', '', '', 'Song', 4, {ticks});
            INSERT INTO cvSettings VALUES ('ABCDEF0123456789ABCDEF0123456789', 1);
            INSERT INTO AppearanceSetting VALUES ('BrowseCarousel', 'BackColor', '#112233'), ('SonosInput', 'Input', 'Living Room');
            """, con);
        // The one command text holds every CREATE and INSERT statement, and they run in order in a
        // single call.
        cmd.ExecuteNonQuery();
        return path;
    }
}
