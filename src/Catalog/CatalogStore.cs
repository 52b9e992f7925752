/*
 * Stores the music catalog, playlists, play and skip history and a small key/value state table in
 * one SQLite file, and serves them to the player through the interfaces the class implements. The
 * constructor creates the folder, brings the schema up to SchemaVersion, and can then copy in an
 * older-format catalog and its play counts. Each call opens its own connection. The artist and
 * track writes take _gate, commit, and then call Invalidate, which drops the cached snapshot,
 * bumps Version and raises Changed on the thread pool. Load builds and returns that snapshot under
 * the same lock. The Top 100 playlist is computed on each request from play history plus imported
 * counts.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace TorreNex.Host.Catalog;

/// <summary>
/// One object serves the catalog, the player's saved state and play history, so every path shares
/// the same database file and the same write lock.
/// </summary>
public sealed class CatalogStore : ICatalogSource, Player.IPlayerStateStore, Player.IPlayHistory
{
    /// <summary>
    /// Null means the next Load rebuilds the snapshot from the database; otherwise every Load
    /// returns this same object.
    /// </summary>
    CatalogSnapshot? _cached;   // invalidated by every write
    /// <summary>
    /// Changed only through Interlocked.Increment and read through Interlocked.Read, so a reader
    /// outside the lock never sees a torn 64-bit value.
    /// </summary>
    long _version;                       // for the player: pushes when the catalog changes

    /// Playlist ID of the synthesized "Top 100" playlist — aggregated from play history, never stored.
    public const long TopPlaylistId = -1;
    /// <summary>
    /// Playlists and GetPlaylist pair this name with TopPlaylistId; stored playlists get ids that
    /// SQLite assigns from 1 upward, so -1 never names a stored row.
    /// </summary>
    public const string TopPlaylistName = "Top 100";
    /// <summary>
    /// A key in app_state. Any non-null value, either a timestamp or "failed", stops the count
    /// import from being tried again.
    /// </summary>
    const string V1CountsImportedKey = "v1-play-counts-imported";

    /// Where 2.0 keeps its data: %LocalAppData%\torreNex2\torrenex.db.
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torreNex2", "torrenex.db");

    const int SchemaVersion = 4;

    /// <summary>
    /// Held by Load and by the catalog, playlist-edit and re-key writes. The playlist, history,
    /// app-state and skip methods open their own connections without it.
    /// </summary>
    readonly System.Threading.Lock _gate = new();  // the service is multi-threaded; serialize writes
    /// <summary>
    /// Built once from the path; Open creates a new connection from it on every call.
    /// </summary>
    readonly string _connectionString;
    readonly Microsoft.Extensions.Logging.ILogger<CatalogStore> _log;

    public CatalogStore(
        string path,
        string? v1ImportPath,
        Microsoft.Extensions.Logging.ILogger<CatalogStore> log)
    {
        _log = log;
        // GetFullPath makes a bare file name absolute, so GetDirectoryName yields a real folder to
        // create instead of an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // ForeignKeys = true makes every connection enforce the ON DELETE CASCADE clauses; SQLite
        // leaves foreign keys off per connection unless asked.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
        }.ToString();
        // Migrate must come first because both imports insert into tables that it creates.
        Migrate();
        if (v1ImportPath is not null)
        {
            // The catalog import runs before the count import because the count import keeps only
            // songs it finds in Load's snapshot.
            ImportV1IfEmpty(v1ImportPath);
            ImportV1PlayCountsOnce(v1ImportPath);
        }
    }

    // ---- reads ----

    /// The whole catalog as built models, cached until the next write.
    public CatalogSnapshot Load()
    {
        // The ??= means that only the first Load after a write reads the database; later calls
        // return the cached snapshot until Invalidate clears it.
        using var scope = _gate.EnterScope();  // reads must record against a settled write, not mid-transaction
        return _cached ??= ReadSnapshot();
    }

    /// Bumps on every catalog write — a cheap key for caches layered on Load().
    public long Version => Interlocked.Read(ref _version);

    /// Raised after every catalog write, on a background thread, so the player can rebuild
    /// its picker context and refill the queue from the fresh catalog.
    public event Action? Changed;

    /// <summary>
    /// Called after a committed change. Writers call it while they still hold _gate, so a Load
    /// waiting on the lock rebuilds from the new data.
    /// </summary>
    void Invalidate()
    {
        _cached = null;
        Interlocked.Increment(ref _version);
        // Copying the delegate into a local means that a subscriber removed after this check
        // cannot leave the queued call with a null target.
        var handlers = Changed;
        if (handlers is not null)
        {
            ThreadPool.QueueUserWorkItem(_ => handlers.Invoke());  // never block a catalog write on subscriber work
        }
    }

    /// <summary>
    /// Uses two queries on one connection. Tracks are read first and grouped by artist id, then
    /// artists are read and only those with at least one track are kept. Each artist's list keeps
    /// the order the rows arrived in, which is case-insensitive title order. For example, "apple"
    /// comes before "Banana".
    /// </summary>
    CatalogSnapshot ReadSnapshot()
    {
        using var con = Open();

        // tracks grouped by artist, preserving the order `ORDER BY title` read with
        var tracksByArtist = new Dictionary<long, List<CatalogTrack>>();
        using (var cmd = Cmd(con, "SELECT artist_id, source, track_id, kind, title, artist_name, album, artwork_url FROM tracks"
            + " ORDER BY title COLLATE NOCASE"))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                var artistId = rd.GetInt64(0);
                if (!tracksByArtist.TryGetValue(artistId, out var ts))
                {
                    tracksByArtist[artistId] = ts = [];
                }
                // The argument order follows the SELECT columns: source, track_id, kind, title,
                // artist_name, album, artwork_url.
                ts.Add(new CatalogTrack(rd.GetString(1), rd.GetString(2), rd.GetString(3),
                    rd.GetString(4), rd.GetString(5), rd.GetString(6), rd.GetString(7)));
            }
        }

        // artists in name order; artists without tracks are skipped
        var artists = new List<CatalogArtist>();
        using (var cmd = Cmd(con, "SELECT id, name, genre, image_url FROM artists ORDER BY name COLLATE NOCASE"))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                // An artist whose last track was deleted stays in the table but drops out of the
                // snapshot here.
                if (tracksByArtist.TryGetValue(rd.GetInt64(0), out var ts))
                {
                    artists.Add(new CatalogArtist(rd.GetInt64(0), rd.GetString(1),
                        rd.GetString(2), rd.GetString(3), ts));
                }
            }
        }

        // Empty genres are dropped and case variants merge. Distinct keeps the first spelling in
        // artist-name order, so "Rock" from artist "Abba" wins over "rock" from artist "Zed".
        var genres = artists.Select(a => a.Genre).Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        return new CatalogSnapshot(genres, artists);
    }

    // ---- writes ----

    /// Add one playable result to the library, creating the artist card if needed.
    public LibraryAddResult AddToLibrary(LibraryAdd add)
    {
        // The lookup, the possible artist insert and the track insert share one transaction under
        // the lock. An early return disposes the transaction without committing it.
        using var scope = _gate.EnterScope();
        using var con = Open();
        using var tx = con.BeginTransaction();

        // already in the library? report the owning artist and change nothing
        using (var cmd = Cmd(con, "SELECT artist_id FROM tracks WHERE source = $s AND track_id = $t", tx))
        {
            cmd.Parameters.AddWithValue("$s", add.Track.Source);
            cmd.Parameters.AddWithValue("$t", add.Track.TrackId);
            // A track is identified by the (source, track_id) pair. If the track is already
            // present, the result reports the owning artist with both flags false and writes
            // nothing.
            if (cmd.ExecuteScalar() is long existing)
            {
                return new LibraryAddResult(false, existing, false);
            }
        }

        long? artistId = null;
        // Matches an artist by source plus source-specific id, or by name ignoring case. When $sid
        // is NULL, the equality in ORDER BY is NULL for every row, so only a name match can be
        // found. When $sid is "x", a row with id "x" sorts ahead of a row that matches by name
        // only.
        using (var cmd = Cmd(con, "SELECT id FROM artists"
            + "\nWHERE ($sid IS NOT NULL AND source = $src AND source_artist_id = $sid)"
            + "\n   OR name = $name COLLATE NOCASE"
            + "\nORDER BY (source_artist_id = $sid) DESC LIMIT 1", tx))
        {
            cmd.Parameters.AddWithValue("$sid", (object?)add.ArtistSourceId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$src", add.Track.Source);
            cmd.Parameters.AddWithValue("$name", add.ArtistName);
            // ExecuteScalar returns null when no row matches, and that leaves artistId null so a
            // new artist is created.
            artistId = cmd.ExecuteScalar() as long?;
        }

        var createdArtist = artistId is null;
        if (artistId is null)
        {
            using var cmd = Cmd(con,
                "INSERT INTO artists (name, genre, image_url, source, source_artist_id, created_utc)"
                + "\nVALUES ($name, $genre, $img, $src, $sid, $now) RETURNING id", tx);
            cmd.Parameters.AddWithValue("$name", add.ArtistName);
            cmd.Parameters.AddWithValue("$genre", add.Genre);
            // With no artist image supplied, the new card takes the track's artwork.
            cmd.Parameters.AddWithValue("$img", add.ArtistImageUrl ?? add.Track.ArtworkUrl);
            cmd.Parameters.AddWithValue("$src", add.Track.Source);
            cmd.Parameters.AddWithValue("$sid", (object?)add.ArtistSourceId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            // RETURNING id hands back the rowid of the inserted artist, so no second query is
            // needed.
            artistId = (long)cmd.ExecuteScalar()!;
        }

        InsertTrack(con, tx, artistId.Value, add.Track);
        tx.Commit();
        Invalidate();
        // Returns: added, the artist that now owns the track, and whether that artist was just
        // created.
        return new LibraryAddResult(true, artistId.Value, createdArtist);
    }

    public bool UpdateArtist(long id, string name, string genre, string imageUrl)
    {
        using var scope = _gate.EnterScope();
        using var con = Open();
        using var cmd = Cmd(con,
            "UPDATE artists SET name = $n, genre = $g, image_url = $i WHERE id = $id");
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$g", genre);
        cmd.Parameters.AddWithValue("$i", imageUrl);
        cmd.Parameters.AddWithValue("$id", id);
        // id is the primary key, so 1 means updated and 0 means there is no such artist. Names are
        // not unique here, so renaming to an existing artist's name succeeds.
        var done = cmd.ExecuteNonQuery() == 1;
        if (done)
        {
            Invalidate();
        }
        return done;
    }

    /// <summary>
    /// The cascade works only because the connection string turns foreign keys on. Playlist entries
    /// and history hold their own copies of the track fields, so they stay.
    /// </summary>
    public bool DeleteArtist(long id)  // tracks cascade
    {
        using var scope = _gate.EnterScope();
        using var con = Open();
        using var cmd = Cmd(con, "DELETE FROM artists WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", id);
        var done = cmd.ExecuteNonQuery() == 1;
        if (done)
        {
            Invalidate();
        }
        return done;
    }

    /// <summary>
    /// The outcomes of UpdateTrack; only Saved changes the database.
    /// </summary>
    public enum TrackEditResult
    {
        Saved,
        NotFound,
        NoSuchArtist,
        DuplicateId,  // the new source/track-id pair already names another song
    }

    /// Edit a song's identity and display fields, and optionally move it to another artist.
    /// If the new source/track-id pair already names another song, nothing changes and
    /// DuplicateId is returned.
    public TrackEditResult UpdateTrack(string source, string trackId, CatalogTrack edited, long artistId)
    {
        using var scope = _gate.EnterScope();
        using var con = Open();
        // resolve the destination first: unknown card, or a move; the move rides along in the UPDATE
        using (var cmd = Cmd(con, "SELECT 1 FROM artists WHERE id = $a"))
        {
            cmd.Parameters.AddWithValue("$a", artistId);
            if (cmd.ExecuteScalar() is null)
            {
                return TrackEditResult.NoSuchArtist;
            }
        }

        // artist_id is always written, so passing the track's current artist leaves it in place
        // and any other existing artist moves it.
        using (var cmd = Cmd(con,
            "UPDATE tracks SET artist_id = $a, source = $ns, track_id = $nt, kind = $k, title = $title,\n"
            + "       artist_name = $artist, album = $album, artwork_url = $art\n"
            + "WHERE source = $s AND track_id = $t"))
        {
            cmd.Parameters.AddWithValue("$a", artistId);
            cmd.Parameters.AddWithValue("$ns", edited.Source);
            cmd.Parameters.AddWithValue("$nt", edited.TrackId);
            cmd.Parameters.AddWithValue("$k", edited.Kind);
            cmd.Parameters.AddWithValue("$title", edited.Title);
            cmd.Parameters.AddWithValue("$artist", edited.Artist);
            cmd.Parameters.AddWithValue("$album", edited.Album);
            cmd.Parameters.AddWithValue("$art", edited.ArtworkUrl);
            cmd.Parameters.AddWithValue("$s", source);
            cmd.Parameters.AddWithValue("$t", trackId);
            try
            {
                // Zero rows means no track had the old (source, track_id) pair, and nothing is
                // written.
                if (cmd.ExecuteNonQuery() != 1)
                {
                    return TrackEditResult.NotFound;
                }
            }
            catch (SqliteException e) when (e.SqliteErrorCode == 19 /* SQLITE_CONSTRAINT */)
            {
                return TrackEditResult.DuplicateId;
            }
        }
        Invalidate();
        return TrackEditResult.Saved;
    }

    /// <summary>
    /// Removes only the library row. Playlist entries, history and imported counts with the same
    /// pair remain, and the artist stays even if it is now empty.
    /// </summary>
    public bool DeleteTrack(string source, string trackId)
    {
        using var scope = _gate.EnterScope();
        using var con = Open();
        using var cmd = Cmd(con, "DELETE FROM tracks WHERE source = $s AND track_id = $t");
        cmd.Parameters.AddWithValue("$s", source);
        cmd.Parameters.AddWithValue("$t", trackId);
        var done = cmd.ExecuteNonQuery() == 1;
        if (done)
        {
            Invalidate();
        }
        return done;
    }

    // ---- playlists ----

    public IReadOnlyList<PlaylistSummary> Playlists()
    {
        // LEFT JOIN with COUNT(t.id) gives 0 for an empty playlist. In that case the artwork
        // subquery yields NULL, which the reader turns into "".
        using var con = Open();
        // the representative image is the first entry's — cheap, and the library's
        // playlist view shows it like an artist card
        using var cmd = Cmd(con,
            "SELECT p.id, p.name, COUNT(t.id),\n"
            + "       (SELECT artwork_url FROM playlist_tracks f WHERE f.playlist_id = p.id ORDER BY f.position LIMIT 1)\n"
            + "FROM playlists p\n"
            + "LEFT JOIN playlist_tracks t ON t.playlist_id = p.id\n"
            + "GROUP BY p.id ORDER BY p.name COLLATE NOCASE");
        using var rd = cmd.ExecuteReader();
        var playlists = new List<PlaylistSummary>();
        // synthesized, not stored — omitted when nothing has played yet
        var top = TopPlayed();
        // TopPlayed opens its own connection, so it runs even while this reader's command is
        // prepared.
        if (top.Count > 0)
        {
            // The Top 100 is listed ahead of the stored playlists, which follow in
            // case-insensitive name order. Its image is the top song's artwork, and only this
            // entry gets the extra true argument.
            playlists.Add(new PlaylistSummary(TopPlaylistId, TopPlaylistName, top.Count, top[0].ArtworkUrl, true));
        }
        while (rd.Read())
        {
            playlists.Add(new PlaylistSummary(rd.GetInt64(0), rd.GetString(1), rd.GetInt32(2),
                rd.IsDBNull(3) ? "" : rd.GetString(3)));
        }
        return playlists;
    }

    public Playlist? GetPlaylist(long id)
    {
        // Rebuilt from TopPlayed on every call. Entry ids are 1-based ranks, not playlist_tracks
        // rows, so RemoveFromPlaylist with TopPlaylistId matches nothing and returns false.
        if (id == TopPlaylistId)
        {
            return new Playlist(TopPlaylistId, TopPlaylistName, TopPlayed()
                .Select((t, i) => new PlaylistEntry(i + 1, t)).ToList());
        }
        using var con = Open();
        string name;
        using (var cmd = Cmd(con, "SELECT name FROM playlists WHERE id = $id"))
        {
            cmd.Parameters.AddWithValue("$id", id);
            // An unknown id returns null, not an empty playlist.
            if (cmd.ExecuteScalar() is not string n)
            {
                return null;
            }
            name = n;
        }
        using var tracks = Cmd(con,
            "SELECT id, source, track_id, kind, title, artist_name, album, artwork_url"
            + " FROM playlist_tracks WHERE playlist_id = $id ORDER BY position");
        tracks.Parameters.AddWithValue("$id", id);
        using var rd = tracks.ExecuteReader();
        var entries = new List<PlaylistEntry>();
        while (rd.Read())
        {
            // The entry id is the playlist_tracks row id that RemoveFromPlaylist takes. The track
            // fields are the copies saved when the entry was added.
            entries.Add(new PlaylistEntry(rd.GetInt64(0), new CatalogTrack(
                rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.GetString(4),
                rd.GetString(5), rd.GetString(6), rd.GetString(7))));
        }
        return new Playlist(id, name, entries);
    }

    public bool RemoveFromPlaylist(long playlistId, long entryId)
    {
        using var scope = _gate.EnterScope();
        using var con = Open();
        // Requiring playlist_id as well means an entry id from another playlist deletes nothing.
        // Positions are not renumbered, so gaps remain but the order still holds.
        using var cmd = Cmd(con, "DELETE FROM playlist_tracks WHERE id = $e AND playlist_id = $p");
        cmd.Parameters.AddWithValue("$e", entryId);
        cmd.Parameters.AddWithValue("$p", playlistId);
        return cmd.ExecuteNonQuery() == 1;
    }

    public bool DeletePlaylist(long playlistId)
    {
        using var scope = _gate.EnterScope();
        using var con = Open();
        // Deleting the synthesized Top 100 id matches no row and returns false.
        using var cmd = Cmd(con, "DELETE FROM playlists WHERE id = $p");  // entries cascade
        cmd.Parameters.AddWithValue("$p", playlistId);
        return cmd.ExecuteNonQuery() == 1;
    }

    public long EnsurePlaylist(string name)
    {
        using var scope = _gate.EnterScope();
        using var con = Open();
        // Trimming before the case-insensitive lookup makes " Road Trip " and "road trip" resolve
        // to the same playlist.
        return EnsurePlaylist(con, null, name.Trim());
    }

    /// True if added; false if the song was already in the playlist, so
    /// re-dragged songs don't pile up twice.
    public bool AddToPlaylist(long playlistId, CatalogTrack track)
    {
        using var scope = _gate.EnterScope();
        using var con = Open();
        using var tx = con.BeginTransaction();
        // A song counts as a duplicate by its (source, track_id) pair within this playlist only;
        // the same song may sit in other playlists. A playlistId with no row makes the insert fail
        // the foreign key and throw.
        using (var dup = Cmd(con,
            "SELECT 1 FROM playlist_tracks WHERE playlist_id = $p AND source = $s AND track_id = $t", tx))
        {
            dup.Parameters.AddWithValue("$p", playlistId);
            dup.Parameters.AddWithValue("$s", track.Source);
            dup.Parameters.AddWithValue("$t", track.TrackId);
            if (dup.ExecuteScalar() is not null)
            {
                return false;
            }
        }
        // Playlist changes do not call Invalidate, so Version and Changed follow only the artist
        // and track catalog.
        InsertPlaylistTrack(con, tx, playlistId, track);
        tx.Commit();
        return true;
    }

    // ---- app state ----

    public string? GetState(string key)
    {
        using var con = Open();
        using var cmd = Cmd(con, "SELECT value FROM app_state WHERE key = $k");
        cmd.Parameters.AddWithValue("$k", key);
        // A missing key gives null.
        return cmd.ExecuteScalar() as string;
    }

    public void SetState(string key, string? value)
    {
        using var con = Open();
        // A null value deletes the key, so GetState returns null afterwards; otherwise the row is
        // inserted or overwritten.
        using var cmd = value is null
            ? Cmd(con, "DELETE FROM app_state WHERE key = $k")
            : Cmd(con, "INSERT INTO app_state (key, value) VALUES ($k, $v)"
                + " ON CONFLICT(key) DO UPDATE SET value = excluded.value");
        cmd.Parameters.AddWithValue("$k", key);
        if (value is not null)
        {
            cmd.Parameters.AddWithValue("$v", value);
        }
        cmd.ExecuteNonQuery();
    }

    // IPlayerStateStore: the player's saved state as a JSON blob
    string? Player.IPlayerStateStore.Load() => GetState("player");
    void Player.IPlayerStateStore.Save(string json) => SetState("player", json);

    // ---- schema ----

    void Migrate()
    {
        using var con = Open();
        // WAL mode is stored in the database file, so repeating it on each start changes nothing
        // after the first time.
        using (var wal = Cmd(con, "PRAGMA journal_mode = WAL"))  // match v1: reads don't block writes
        {
            wal.ExecuteNonQuery();
        }
        using var ver = Cmd(con, "PRAGMA user_version");
        // A new file reports user_version 0, so the script runs. A file at version 3 runs it too,
        // and only the missing objects are added.
        if (Convert.ToInt32(ver.ExecuteScalar()) >= SchemaVersion)
        {
            return;  // already current (2.0's own, or a previous run's)
        }

        // The script and the version bump commit together. If either fails, user_version keeps its
        // old value and the next start tries again.
        using var tx = con.BeginTransaction();
        // tracks is unique on (source, track_id) and cascades from artists. Playlist entries,
        // history and imported counts copy the track fields instead of referencing tracks.
        // Playlist names are unique ignoring case, and play_counts_v1's key is what its ON
        // CONFLICT upserts target.
        using (var create = Cmd(con, """
            CREATE TABLE IF NOT EXISTS artists (
                id               INTEGER PRIMARY KEY,
                name             TEXT NOT NULL,
                genre            TEXT NOT NULL DEFAULT '',
                image_url        TEXT NOT NULL DEFAULT '',
                source           TEXT,
                source_artist_id TEXT,
                created_utc      TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_artists_name ON artists (name COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS tracks (
                id          INTEGER PRIMARY KEY,
                artist_id   INTEGER NOT NULL REFERENCES artists(id) ON DELETE CASCADE,
                source      TEXT NOT NULL,
                track_id    TEXT NOT NULL,
                kind        TEXT NOT NULL DEFAULT 'song',
                title       TEXT NOT NULL,
                artist_name TEXT NOT NULL,
                album       TEXT NOT NULL DEFAULT '',
                artwork_url TEXT NOT NULL DEFAULT '',
                created_utc TEXT NOT NULL,
                UNIQUE (source, track_id)
            );
            CREATE INDEX IF NOT EXISTS ix_tracks_artist ON tracks (artist_id);
            CREATE TABLE IF NOT EXISTS playlists (
                id          INTEGER PRIMARY KEY,
                name        TEXT NOT NULL UNIQUE COLLATE NOCASE,
                created_utc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS playlist_tracks (
                id          INTEGER PRIMARY KEY,
                playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE,
                position    INTEGER NOT NULL,
                source      TEXT NOT NULL,
                track_id    TEXT NOT NULL,
                kind        TEXT NOT NULL DEFAULT 'song',
                title       TEXT NOT NULL,
                artist_name TEXT NOT NULL,
                album       TEXT NOT NULL DEFAULT '',
                artwork_url TEXT NOT NULL DEFAULT ''
            );
            CREATE INDEX IF NOT EXISTS ix_playlist_tracks ON playlist_tracks (playlist_id, position);
            CREATE TABLE IF NOT EXISTS app_state (
                key   TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS play_history (
                id          INTEGER PRIMARY KEY,
                source      TEXT NOT NULL,
                track_id    TEXT NOT NULL,
                kind        TEXT NOT NULL DEFAULT 'song',
                title       TEXT NOT NULL,
                artist_name TEXT NOT NULL,
                album       TEXT NOT NULL DEFAULT '',
                artwork_url TEXT NOT NULL DEFAULT '',
                genre       TEXT NOT NULL DEFAULT '',
                auto        INTEGER NOT NULL DEFAULT 0,
                added_by    TEXT NOT NULL DEFAULT '',
                played_utc  TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_play_history_track ON play_history (source, track_id);
            CREATE INDEX IF NOT EXISTS ix_play_history_time ON play_history (played_utc);
            CREATE TABLE IF NOT EXISTS play_skips (
                id          INTEGER PRIMARY KEY,
                source      TEXT NOT NULL,
                track_id    TEXT NOT NULL,
                auto        INTEGER NOT NULL DEFAULT 0,
                position    REAL NOT NULL DEFAULT 0,
                skipped_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_play_skips_time ON play_skips (skipped_utc);
            CREATE TABLE IF NOT EXISTS play_counts_v1 (
                source          TEXT NOT NULL,
                track_id        TEXT NOT NULL,
                kind            TEXT NOT NULL DEFAULT 'song',
                title           TEXT NOT NULL,
                artist_name     TEXT NOT NULL,
                album           TEXT NOT NULL DEFAULT '',
                artwork_url     TEXT NOT NULL DEFAULT '',
                genre           TEXT NOT NULL DEFAULT '',
                plays           INTEGER NOT NULL,
                last_played_utc TEXT NOT NULL DEFAULT '',
                PRIMARY KEY (source, track_id)
            );
            """, tx))
        {
            create.ExecuteNonQuery();
        }
        using (var version = Cmd(con, $"PRAGMA user_version = {SchemaVersion}", tx))  // constant; PRAGMAs take no parameters
        {
            version.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// First run: if the database is empty and the v1 catalog file is present, copy it.
    void ImportV1IfEmpty(string v1Path)
    {
        // With no file present the import is skipped quietly.
        if (!File.Exists(v1Path))
        {
            return;
        }
        using var con = Open();
        // Any artist or any playlist counts as existing data and blocks the import. A database
        // emptied of both would import again on the next start if the file is still present.
        using (var any = Cmd(con, "SELECT EXISTS (SELECT 1 FROM artists) OR EXISTS (SELECT 1 FROM playlists)"))
        {
            if (Convert.ToInt64(any.ExecuteScalar()) == 1)
            {
                return;
            }
        }

        var (cat, playlists) = V1Import.Read(v1Path);
        using var tx = con.BeginTransaction();
        // One timestamp is shared by every artist this import creates.
        var now = DateTime.UtcNow.ToString("O");
        foreach (var artist in cat.Artists)
        {
            // Artist ids are inserted explicitly, so imported artists keep their old ids.
            using (var cmd = Cmd(con,
                "INSERT INTO artists (id, name, genre, image_url, created_utc)"
                + " VALUES ($id, $n, $g, $i, $now)", tx))
            {
                cmd.Parameters.AddWithValue("$id", artist.Id);
                cmd.Parameters.AddWithValue("$n", artist.Name);
                cmd.Parameters.AddWithValue("$g", artist.Genre);
                cmd.Parameters.AddWithValue("$i", artist.ImageUrl);
                cmd.Parameters.AddWithValue("$now", now);
                cmd.ExecuteNonQuery();
            }
            foreach (var track in artist.Tracks)
            {
                // With duplicates ignored, a song listed under two artists stays with whichever
                // artist is inserted first.
                InsertTrack(con, tx, artist.Id, track, ignoreDuplicate: true);
            }
        }

        // playlists keep v1's entry order as position; playlist ids renumber
        foreach (var group in playlists.GroupBy(p => p.Playlist, StringComparer.OrdinalIgnoreCase))
        {
            var playlistId = EnsurePlaylist(con, tx, group.Key);
            foreach (var entry in group)
            {
                InsertPlaylistTrack(con, tx, playlistId, entry.Track);
            }
        }

        tx.Commit();
        // Nothing can have subscribed to Changed while the constructor runs, so this only clears
        // the cache and bumps Version.
        Invalidate();
        _log.LogInformation("Imported torreNex v1: {Artists} artists, {Tracks} songs, {Playlists} playlists",
            cat.Artists.Count, cat.Artists.Sum(a => a.Tracks.Count), playlists.Select(p => p.Playlist).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    /// <summary>
    /// Without ignoreDuplicate, an existing pair makes the insert throw; AddToLibrary checks for
    /// the pair first.
    /// </summary>
    static void InsertTrack(SqliteConnection con, SqliteTransaction tx, long artistId, CatalogTrack t, bool ignoreDuplicate = false)
    {
        using var cmd = Cmd(con, "INSERT " + (ignoreDuplicate ? "OR IGNORE " : "") + "INTO tracks (artist_id, source, track_id, kind, title, artist_name, album, artwork_url, created_utc)"
            + "\nVALUES ($a, $s, $t, $k, $title, $artist, $album, $art, $now)", tx);
        cmd.Parameters.AddWithValue("$a", artistId);
        AddTrackParams(cmd, t);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    static void InsertPlaylistTrack(SqliteConnection con, SqliteTransaction tx, long playlistId, CatalogTrack t)
    {
        // The position is computed in the same statement as MAX + 1, or 1 for an empty playlist.
        // Positions 1, 2 and 5 give 6 next.
        using var cmd = Cmd(con,
            "INSERT INTO playlist_tracks (playlist_id, position, source, track_id, kind, title, artist_name, album, artwork_url)"
            + "\nVALUES ($p, (SELECT COALESCE(MAX(position), 0) + 1 FROM playlist_tracks WHERE playlist_id = $p),"
            + " $s, $t, $k, $title, $artist, $album, $art)", tx);
        cmd.Parameters.AddWithValue("$p", playlistId);
        AddTrackParams(cmd, t);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// tx is optional so the public overload can call this outside a transaction, while the v1
    /// import passes its own. The lookup ignores case like the column.
    /// </summary>
    static long EnsurePlaylist(SqliteConnection con, SqliteTransaction? tx, string name)
    {
        using (var find = Cmd(con, "SELECT id FROM playlists WHERE name = $n COLLATE NOCASE", tx))
        {
            find.Parameters.AddWithValue("$n", name);
            if (find.ExecuteScalar() is long existing)
            {
                return existing;
            }
        }
        using var cmd = Cmd(con, "INSERT INTO playlists (name, created_utc) VALUES ($n, $now) RETURNING id", tx);
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Every statement that uses this must name its parameters $s, $t, $k, $title, $artist, $album
    /// and $art.
    /// </summary>
    static void AddTrackParams(SqliteCommand cmd, CatalogTrack t)
    {
        cmd.Parameters.AddWithValue("$s", t.Source);
        cmd.Parameters.AddWithValue("$t", t.TrackId);
        cmd.Parameters.AddWithValue("$k", t.Kind);
        cmd.Parameters.AddWithValue("$title", t.Title);
        cmd.Parameters.AddWithValue("$artist", t.Artist);
        cmd.Parameters.AddWithValue("$album", t.Album);
        cmd.Parameters.AddWithValue("$art", t.ArtworkUrl);
    }

    /// <summary>
    /// A new connection per call; each caller disposes it with using.
    /// </summary>
    SqliteConnection Open()
    {
        var con = new SqliteConnection(_connectionString);
        con.Open();
        return con;
    }

    /// <summary>
    /// Commands on a connection with an open transaction must carry that transaction or
    /// Microsoft.Data.Sqlite refuses to run them, which is why the transactional paths pass tx.
    /// </summary>
    static SqliteCommand Cmd(SqliteConnection con, string sql, SqliteTransaction? tx = null)
        => new SqliteCommand(sql, con, tx);

    /// <summary>
    /// Appends one history row without the lock or Invalidate, since history is not part of the
    /// catalog snapshot. The artist's genre is stored with the play so the Top 100 filter still
    /// works after the song leaves the library.
    /// </summary>
    public void Record(Player.PlayRecord play)
    {
        using var con = Open();
        using var cmd = Cmd(con,
            "INSERT INTO play_history (source, track_id, kind, title, artist_name, album, artwork_url, genre, auto, added_by, played_utc)\n"
            + "VALUES ($s, $t, $k, $title, $artist, $album, $art, $genre, $auto, $by, $at)");
        AddTrackParams(cmd, play.Track);
        cmd.Parameters.AddWithValue("$genre", play.Artist.Genre);
        cmd.Parameters.AddWithValue("$auto", play.Auto ? 1 : 0);
        cmd.Parameters.AddWithValue("$by", play.AddedBy);
        // The round-trip "O" format of a UTC time is fixed-width and ends in Z, so text
        // comparisons and ORDER BY on played_utc follow time order.
        cmd.Parameters.AddWithValue("$at", play.PlayedUtc.UtcDateTime.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// Most-played-first, plays counted from 2.0 history plus v1's imported tallies.
    public IReadOnlyList<CatalogTrack> TopPlayed(int limit = 100)
    {
        // Each manual play counts 1 and each imported row adds its tally, so 3 plays plus an
        // imported 10 rank above 12. Auto plays are left out. Display fields come from the latest
        // plays row and are overridden by the library row when one exists. Holiday and Christmas
        // genres are dropped, and the outer GROUP BY collapses rows tied on the latest time.
        using var con = Open();
        using var cmd = Cmd(con,
            """
            WITH plays AS (
                SELECT source, track_id, kind, title, artist_name, album, artwork_url, genre, 1 AS n, played_utc AS last
                FROM play_history WHERE auto = 0
                UNION ALL
                SELECT source, track_id, kind, title, artist_name, album, artwork_url, genre, plays, last_played_utc
                FROM play_counts_v1
            ),
            totals AS (
                SELECT source, track_id, SUM(n) AS total, MAX(last) AS last FROM plays GROUP BY source, track_id
            )
            SELECT x.source, x.track_id,
                   COALESCE(t.kind, h.kind), COALESCE(t.title, h.title), COALESCE(t.artist_name, h.artist_name),
                   COALESCE(t.album, h.album), COALESCE(t.artwork_url, h.artwork_url)
            FROM totals x
            JOIN plays h ON h.source = x.source AND h.track_id = x.track_id AND h.last = x.last
            LEFT JOIN tracks t ON t.source = x.source AND t.track_id = x.track_id
            LEFT JOIN artists a ON a.id = t.artist_id
            WHERE lower(COALESCE(a.genre, h.genre)) NOT IN ('holiday', 'christmas')
            GROUP BY x.source, x.track_id
            ORDER BY x.total DESC, x.last DESC
            LIMIT $limit
            """);
        // Defaults to 100 to match the playlist's name. Songs with no counted plays never appear,
        // so an empty result hides the playlist in Playlists.
        cmd.Parameters.AddWithValue("$limit", limit);
        using var rd = cmd.ExecuteReader();
        var tracks = new List<CatalogTrack>();
        while (rd.Read())
        {
            tracks.Add(new CatalogTrack(
                rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetString(3),
                rd.GetString(4), rd.GetString(5), rd.GetString(6)));
        }
        return tracks;
    }

    /// The player's history view, newest-first.
    public IReadOnlyList<HistoryEntry> History(int limit = 300)
    {
        // Unlike TopPlayed, this includes auto plays. Rows with the same timestamp are ordered
        // newest insert first by id.
        using var con = Open();
        using var cmd = Cmd(con,
            "SELECT id, source, track_id, kind, title, artist_name, album, artwork_url, auto, added_by, played_utc\n"
            + "FROM play_history ORDER BY played_utc DESC, id DESC LIMIT $limit");
        cmd.Parameters.AddWithValue("$limit", limit);
        using var rd = cmd.ExecuteReader();
        var entries = new List<HistoryEntry>();
        while (rd.Read())
        {
            entries.Add(new HistoryEntry(
                rd.GetInt64(0),
                new CatalogTrack(rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.GetString(4),
                    rd.GetString(5), rd.GetString(6), rd.GetString(7)),
                rd.GetInt64(8) == 1, rd.GetString(9),
                DateTimeOffset.Parse(rd.GetString(10), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal)));
        }
        return entries;
    }

    public void RecordSkip(Player.SkipRecord skip)
    {
        // A skip row records where in the track it happened, as a REAL, and whether the track was
        // auto-picked.
        using var con = Open();
        using var cmd = Cmd(con,
            "INSERT INTO play_skips (source, track_id, auto, position, skipped_utc) VALUES ($s, $t, $auto, $pos, $at)");
        cmd.Parameters.AddWithValue("$s", skip.Source);
        cmd.Parameters.AddWithValue("$t", skip.TrackId);
        cmd.Parameters.AddWithValue("$auto", skip.Auto ? 1 : 0);
        cmd.Parameters.AddWithValue("$pos", skip.Position);
        cmd.Parameters.AddWithValue("$at", skip.SkippedUtc.UtcDateTime.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// The autoplay engine's reads: play + skip history from `since`,
    /// plus v1's imported totals for the all-time bonus.
    public Player.AutoplayData LoadAutoplayData(DateTimeOffset since)
    {
        // Parses the stored "O" timestamps back into UTC offsets.
        static DateTimeOffset When(string s) => DateTimeOffset.Parse(
            s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);
        using var con = Open();
        // Formatted the same way as the stored times, so the text >= comparisons select rows at or
        // after since.
        var from = since.UtcDateTime.ToString("O");
        var plays = new List<Player.PlayRow>();
        // Oldest first, with id breaking ties between equal timestamps.
        using (var cmd = Cmd(con, "SELECT source, track_id, auto, added_by, played_utc FROM play_history WHERE played_utc >= $from ORDER BY played_utc, id"))
        {
            cmd.Parameters.AddWithValue("$from", from);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                plays.Add(new Player.PlayRow(rd.GetString(0), rd.GetString(1), rd.GetInt64(2) == 1, rd.GetString(3), When(rd.GetString(4))));
            }
        }
        var skips = new List<Player.SkipRecord>();
        using (var cmd = Cmd(con, "SELECT source, track_id, auto, position, skipped_utc FROM play_skips WHERE skipped_utc >= $from ORDER BY skipped_utc, id"))
        {
            cmd.Parameters.AddWithValue("$from", from);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                skips.Add(new Player.SkipRecord(rd.GetString(0), rd.GetString(1), rd.GetInt64(2) == 1, rd.GetDouble(3), When(rd.GetString(4))));
            }
        }
        var v1 = new List<Player.V1CountRow>();
        // Imported totals are read in full regardless of since, since they carry no per-play
        // times.
        using (var cmd = Cmd(con, "SELECT source, track_id, plays FROM play_counts_v1"))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                v1.Add(new Player.V1CountRow(rd.GetString(0), rd.GetString(1), rd.GetInt32(2)));
            }
        }
        return new Player.AutoplayData(plays, skips, v1);
    }

    /// Once per database: import torreNex 1's play counts for the Top 100.
    void ImportV1PlayCountsOnce(string v1Path)
    {
        // A missing file returns without setting the key, so the import is tried again on a later
        // start when the file is present.
        if (!File.Exists(v1Path) || GetState(V1CountsImportedKey) is not null)
        {
            return;
        }
        try
        {
            var counts = V1Import.ReadPlayCounts(v1Path);
            // Maps each catalog song's (source, track_id) to its artist's genre. This is why the
            // catalog import runs first.
            var genreByTrack = (Load()?.Artists ?? [])
                .SelectMany(a => a.Tracks.Select(t => (key: (t.Source, t.TrackId), genre: a.Genre)))
                .GroupBy(x => x.key).ToDictionary(g => g.Key, g => g.First().genre);
            using var con = Open();
            using var tx = con.BeginTransaction();
            var imported = 0;
            foreach (var count in counts)
            {
                if (!genreByTrack.TryGetValue((count.Track.Source, count.Track.TrackId), out var genre))
                {
                    continue;  // only catalog songs chart
                }
                // If the same pair appears twice in the counts, the plays add up, for example 4
                // and 6 become 10. MAX keeps the later time, and an unknown time stored as ""
                // loses to any real one.
                using (var cmd = Cmd(con,
                    "INSERT INTO play_counts_v1 (source, track_id, kind, title, artist_name, album, artwork_url, genre, plays, last_played_utc)\n"
                    + "VALUES ($s, $t, $k, $title, $artist, $album, $art, $genre, $plays, $last)\n"
                    + "ON CONFLICT (source, track_id) DO UPDATE SET\n"
                    + "    plays = plays + excluded.plays,\n"
                    + "    last_played_utc = MAX(last_played_utc, excluded.last_played_utc)", tx))
                {
                    AddTrackParams(cmd, count.Track);
                    cmd.Parameters.AddWithValue("$genre", genre);
                    cmd.Parameters.AddWithValue("$plays", count.Plays);
                    cmd.Parameters.AddWithValue("$last", count.LastPlayedUtc?.UtcDateTime.ToString("O") ?? "");
                    cmd.ExecuteNonQuery();
                    imported++;
                }
            }
            tx.Commit();
            // The key is set only after the counts commit, so a failure before this leaves it
            // unset.
            SetState(V1CountsImportedKey, DateTime.UtcNow.ToString("O"));
            _log.LogInformation("Imported torreNex v1 play counts for {Songs} songs.", imported);
        }
        catch (SqliteException e)
        {
            _log.LogWarning(e, "Couldn't read torreNex v1's play counts; the Top 100 starts from 2.0's plays.");
            SetState(V1CountsImportedKey, "failed");  // don't retry a locked v1 file on every launch
        }
    }

    /// Re-keys a song from `oldId` to `newId` under the same `source`. Tracks, saved
    /// playlist entries, history and imported counts all follow the id; counts merge into
    /// any row already at the new id, and an existing track at the new id absorbs the old
    /// one. False if the ids are equal or nothing changed.
    public bool ReplaceTrackId(string source, string oldId, string newId)
    {
        // Equal ids would make the re-key a no-op, so it returns before taking the lock.
        if (oldId == newId)
        {
            return false;
        }
        using var scope = _gate.EnterScope();
        using var con = Open();
        using var tx = con.BeginTransaction();

        // Binds the same three parameters to every statement so each SQL text can use any of them.
        int Exec(string sql)
        {
            using var cmd = Cmd(con, sql, tx);
            cmd.Parameters.AddWithValue("$s", source);
            cmd.Parameters.AddWithValue("$old", oldId);
            cmd.Parameters.AddWithValue("$new", newId);
            return cmd.ExecuteNonQuery();
        }

        bool exists;
        using (var cmd = Cmd(con, "SELECT 1 FROM tracks WHERE source = $s AND track_id = $new", tx))
        {
            cmd.Parameters.AddWithValue("$s", source);
            cmd.Parameters.AddWithValue("$new", newId);
            exists = cmd.ExecuteScalar() is not null;
        }

        // the tracks row is unique on (source, track_id) — merge onto it rather than violate
        var affected = Exec(exists
            ? "DELETE FROM tracks WHERE source = $s AND track_id = $old"
            : "UPDATE tracks SET track_id = $new WHERE source = $s AND track_id = $old");
        // Playlist entries have no uniqueness, so a playlist holding both ids ends up with two
        // entries for the new id.
        affected += Exec("UPDATE playlist_tracks SET track_id = $new WHERE source = $s AND track_id = $old");
        affected += Exec("UPDATE play_history SET track_id = $new WHERE source = $s AND track_id = $old");
        // Old counts merge into the new key: 5 old plays onto 3 existing become 8.
        affected += Exec("""
            INSERT INTO play_counts_v1 (source, track_id, kind, title, artist_name, album, artwork_url, genre, plays, last_played_utc)
            SELECT source, $new, kind, title, artist_name, album, artwork_url, genre, plays, last_played_utc
            FROM play_counts_v1 WHERE source = $s AND track_id = $old
            ON CONFLICT (source, track_id) DO UPDATE SET
                plays = plays + excluded.plays,
                last_played_utc = MAX(last_played_utc, excluded.last_played_utc)
            """);
        // The old count rows are removed after being merged; they are not added to affected
        // because the insert already counted them.
        Exec("DELETE FROM play_counts_v1 WHERE source = $s AND track_id = $old");

        tx.Commit();
        // affected sums rows in every table, so a change only to history or playlists still
        // invalidates the catalog.
        if (affected > 0)
        {
            Invalidate();
        }
        return affected > 0;
    }
}
