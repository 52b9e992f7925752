/*
 * Turns a named voice command and its JSON arguments into calls on the shared player and catalog
 * store, and returns whether it worked along with a sentence to speak back. RunAsync picks one
 * handler per command kind. A play request tries playlists first, then the library's artists and
 * songs from a single search of one store snapshot, and only then an online song search. The class
 * keeps no state of its own, so every handler reads the player's current snapshot before acting.
 */
using System.Text.Json;
using TorreNex.Host.Catalog;
using TorreNex.Host.Music;
using TorreNex.Host.Player;

namespace TorreNex.Host.Voice;

/// <summary>
/// Runs a voice command through the same services the web UI uses, and phrases the result.
/// 
/// Songs already in the library are played in the library. What the library doesn't know about is
/// asked for online.
/// </summary>
public sealed class VoiceActions(PlayerService player, CatalogStore store, IOnlineSongSearch online,
    ILogger<VoiceActions> log)
{
    /// <summary>
    /// Every song this class hands to the player is tagged with this value, whether it is added
    /// singly or as a list.
    /// </summary>
    public const string AddedBy = "voice";

    /// How many of an artist's own songs a "play <artist>" command shuffles in.
    internal const int ArtistSongs = 20;

    /// <summary>
    /// Command kinds match exactly and are case-sensitive. An unknown kind returns a failed result
    /// rather than throwing.
    /// </summary>
    public async Task<VoiceResult> RunAsync(string kind, JsonElement args, CancellationToken ct)
    {
        try
        {
            return kind switch
            {
                "play"       => await PlayAsync(args, ct),
                "pause"      => Pause(),
                "resume"     => Resume(),
                "next"       => Next(),
                "nowplaying" => NowPlaying(),
                "volume"     => Volume(args),
                "autoplay"   => Autoplay(args),
                _            => new VoiceResult(false, "Sorry, torreNex can't do that yet.")
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown only when the caller's token fired. Any other exception,
            // including a cancellation from elsewhere, is logged and spoken as a generic apology.
            log.LogWarning(ex, "Voice command {Kind} failed.", kind);
            return new VoiceResult(false, "Sorry, something went wrong on the jukebox.");
        }
    }

    // play a song, an artist or a playlist; with no type given, whichever matches best
    private async Task<VoiceResult> PlayAsync(JsonElement args, CancellationToken ct)
    {
        var query  = Text(args, "query");
        var artist = Text(args, "artist");
        // A missing type becomes "any". Any value other than artist, song or playlist is treated
        // the same as no type.
        var type   = Text(args, "type")?.ToLowerInvariant() ?? "any";
        var queue  = Bool(args, "queue") ?? false;

        // Text has already trimmed the query and cut it to 200 characters, so a whitespace-only
        // query ends up here.
        if (string.IsNullOrWhiteSpace(query)) return new VoiceResult(false, "What would you like to hear?");

        // This one snapshot feeds the library search below, so both artist passes and the song
        // pass rank the same results.
        var snap = store.Load();

        // With no type given, a playlist has to match closely to win; asked for as a playlist, a
        // single word will do.
        var anyType = type is not ("artist" or "song" or "playlist");
        if (type == "playlist" || anyType)
        {
            // For example, a one-word overlap scoring 1 wins when the user said "playlist", but
            // loses against the minimum of 3 when no type was given.
            var picked = BestPlaylist(query, min: anyType ? 3 : 1);
            if (picked != null) return PlayPlaylist(picked, queue);
            // An explicit playlist request that finds nothing stops here and never falls through
            // to songs or the online search.
            if (type == "playlist") return new VoiceResult(false, $"I couldn't find a playlist called {query}.");
        }

        var hits = LibrarySearch.Search(snap, query);

        // Asking for an artist should put that artist's music on, so a close hit on the name comes first.
        if (type is "artist" || anyType)
        {
            // Only the top-ranked artist is checked. It needs a score of at least 3 with no type
            // given, but 2 is enough when an artist was asked for.
            var artistHit = hits.Artists.FirstOrDefault();
            if (artistHit != null && artistHit.Score >= (anyType ? 3 : 2))
                return PlayArtist(artistHit.Artist, queue);
        }

        // The library's own songs answer for themselves.
        if (type is "song" || anyType)
        {
            string[] artistWords = artist == null ? [] : LibrarySearch.QueryWords(artist);
            // A track must score at least 12. When an artist was named, its words are checked
            // against both the track's own artist text and its catalog artist's name.
            var hit = hits.Tracks.FirstOrDefault(t => t.Score >= 12 &&
                (artistWords.Length == 0 || LibrarySearch.MatchesAll(artistWords, matchAnyWord: true, [t.Track.Artist, t.Artist.Name])));
            if (hit != null) return PlayTrack(hit.Track, ToPlayerArtist(hit.Artist), queue);
        }

        // An artist in the library plays that artist.
        if (type is "artist" || anyType)
        {
            // This second artist pass has no score floor. It runs only after no song qualified, so
            // any artist hit at all now plays.
            var direct = hits.Artists.FirstOrDefault();
            if (direct != null) return PlayArtist(direct.Artist, queue);
        }

        // An explicit artist request with no library artist also ends up online.
        return await PlayOnlineAsync(query, artist, type, queue, ct);
    }

    private async Task<VoiceResult> PlayOnlineAsync(string query, string? artist, string type, bool queue,
        CancellationToken ct)
    {
        // The artist, when given, is appended to the search text, and up to 25 results are
        // requested.
        var tracks = await online.SearchSongsAsync(artist == null ? query : $"{query} {artist}", 25, ct);

        if (tracks.Count == 0) return new VoiceResult(false, $"Sorry, I couldn't find {Spoken(query, artist)}.");

        var queryWords = LibrarySearch.QueryWords(query);

        // A query that names an artist plays a shuffle of that artist's songs. It takes at least two
        // songs by the artist, and unless an artist was asked for, at least half of the results.
        if (type != "song" && artist == null)
        {
            // Each result is scored against the query words using only the first credited artist.
            // For example, with 25 results, 13 matches pass the half test (26 >= 25), while 12 do
            // not (24 < 25) unless the type is "artist".
            var ofArtist = tracks.Where(s => LibrarySearch.Score(queryWords, LeadArtist(s.Artist), false) >= 2).ToList();
            if (ofArtist.Count >= 2 && (type == "artist" || ofArtist.Count * 2 >= tracks.Count))
            {
                // The first ten matches are taken before shuffling, so the search order decides
                // which songs make it in. The tile gets Id 0 and an empty genre.
                var shuffled = ofArtist.Take(10).OrderBy(_ => Random.Shared.Next())
                    .Select(s => (s, new PlayerArtist(0, s.Artist, "", s.ArtworkUrl)))
                    .ToList();

                player.AddList(shuffled, AddedBy, playNow: !queue);
                var lead = LeadArtist(ofArtist[0].Artist);
                return new VoiceResult(true, queue ? $"Added {shuffled.Count} {lead} songs to the queue." : $"Playing {lead}.");
            }
        }

        string[] artistWords = artist == null ? [] : LibrarySearch.QueryWords(artist);
        // If no result matches the named artist, the top result plays anyway.
        var track = tracks.FirstOrDefault(t =>
            artistWords.Length == 0 || LibrarySearch.MatchesAll(artistWords, matchAnyWord: true, [t.Artist])) ?? tracks[0];

        return PlayTrack(track, new PlayerArtist(0, track.Artist, "", track.ArtworkUrl), queue);
    }

    private VoiceResult PlayTrack(CatalogTrack track, PlayerArtist artist, bool queue)
    {
        // The reply follows what the player reports it did, not the queue flag.
        var result = player.AddExternal(track, artist, AddedBy,
            queue ? PlayerService.AddMode.End : PlayerService.AddMode.Now);

        // Name the artist too. "Playing Hey Jude" leaves somebody asking which Hey Jude.
        var said = $"{SpokenTitle(track.Title)} by {(artist.Id > 0 ? artist.Name : LeadArtist(track.Artist))}";
        return new VoiceResult(true, result == PlayerService.AddResult.Started ? $"Playing {said}." : $"Added {said} to the queue.");
    }

    private VoiceResult PlayArtist(CatalogArtist artist, bool queue)
    {
        // An artist with no tracks fails here instead of sending an empty list to the player.
        if (artist.Tracks.Count == 0) return new VoiceResult(false, $"{artist.Name} has no songs in your library.");

        var tile = ToPlayerArtist(artist);
        // The tracks are shuffled before the cap is applied, so an artist with 50 songs gets a
        // random 20. Every entry shares the same artist tile.
        var shuffled = artist.Tracks.OrderBy(_ => Random.Shared.Next()).Take(ArtistSongs)
            .Select(t => (t, tile))
            .ToList();
        player.AddList(shuffled, AddedBy, playNow: !queue);

        return new VoiceResult(true, queue ? $"Added {shuffled.Count} {artist.Name} songs to the queue." : $"Playing {artist.Name}.");
    }

    private VoiceResult PlayPlaylist(PlaylistSummary summary, bool queue)
    {
        // The playlist is reloaded by id. A playlist that has since disappeared is reported the
        // same way as an empty one.
        var playlist = store.GetPlaylist(summary.Id);
        if (playlist == null || playlist.Entries.Count == 0)
            return new VoiceResult(false, $"Your {summary.Name} playlist is empty.");

        player.AddList(LibraryEndpoints.PlaylistItems(playlist, store), AddedBy, playNow: !queue);
        return new VoiceResult(true, queue ? $"Added your {playlist.Name} playlist to the queue." : $"Playing your {playlist.Name} playlist.");
    }

    private PlaylistSummary? BestPlaylist(string query, int min)
    {
        var playlists = store.Playlists();

        // "Top 100" is the chart playlist.
        var q = LibrarySearch.Normalize(query);
        // For example, "top 100 hits" and "top hundred" both go to the chart playlist. If that
        // playlist is absent, null comes back without trying any name match.
        if (q.StartsWith("top ") && (q.Contains("100") || q.Contains("hundred")))
            return playlists.FirstOrDefault(p => p.Id == CatalogStore.TopPlaylistId);

        // Each playlist scores the better of its full name and its name with my/the/playlist
        // removed. On a tie, the stable sort keeps store order, so the earlier playlist wins.
        var words = LibrarySearch.QueryWords(StripPlaylistWord(query));
        return playlists
            .Select(p => (p, Score: Math.Max(LibrarySearch.Score(words, p.Name, false), LibrarySearch.Score(words, StripPlaylistWord(p.Name), false))))
            .Where(x => x.Score >= min)
            .OrderByDescending(x => x.Score)
            .Select(x => x.p)
            .FirstOrDefault();
    }

    /// "my country playlist" -> "country".
    private static string StripPlaylistWord(string s) =>
        System.Text.RegularExpressions.Regex.Replace(s, @"\b(my|the)\b|\bplay ?list\b", " ",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

    private VoiceResult Pause()
    {
        var state = player.Snapshot();
        // Pausing with nothing current still counts as success.
        if (state.Current == null) return new VoiceResult(true, "Nothing's playing right now.");
        player.SetPlaying(false);
        return new VoiceResult(true, "Paused.");
    }

    private VoiceResult Resume()
    {
        var state = player.Snapshot();
        // Resuming is refused only when there is no current song, the queue is empty, and autoplay
        // is not both on and allowed.
        if (state.Current == null && state.Queue.Count == 0 && !(state.Autoplay && state.AutoplayAllowed))
            return new VoiceResult(false, "There's nothing in the queue. Ask me to play something.");
        player.SetPlaying(true);
        return new VoiceResult(true, state.Current == null ? "Starting the music." : "Playing.");
    }

    private VoiceResult Next()
    {
        var before = player.Snapshot();
        if (before.Current == null && before.Queue.Count == 0)
            return new VoiceResult(false, "There's nothing to skip.");
        player.Next();
        // The snapshot is read again after skipping so the reply can name whatever the player
        // moved to.
        var after = player.Snapshot().Current;
        return new VoiceResult(true, after == null ? "Skipped. That was the last song." : $"Skipping. Up now, {Spoken(after)}.");
    }

    private VoiceResult NowPlaying()
    {
        var cur = player.Snapshot().Current;
        return new VoiceResult(true, cur == null ? "Nothing's playing right now." : $"This is {Spoken(cur)}.");
    }

    /// A title with its featured artists spelled out reads, in a voice, as nonsense.
    private static string Spoken(QueueEntry e) =>
        $"{SpokenTitle(e.Track.Title)} by {(e.Artist.Id > 0 ? e.Artist.Name : LeadArtist(e.Track.Artist))}";

    private static string SpokenTitle(string title)
    {
        // The base title is used unless it comes back empty, in which case the full title is
        // spoken.
        var bare = MusicProxy.BaseTitle(title);
        return !string.IsNullOrEmpty(bare) ? bare : title;
    }

    private VoiceResult Volume(JsonElement args)
    {
        // The player keeps volume as a fraction, so it is converted to a whole percent. For
        // example, 0.4 with a change of -15 gives 25.
        var current = (int)Math.Round(player.Snapshot().Volume * 100);
        int level;
        // An absolute level takes precedence over a relative change when both are sent.
        if (Int(args, "level") is { } set) level = set;
        else if (Int(args, "change") is { } change) level = current + change;
        else return new VoiceResult(false, "What volume? Say a number from zero to one hundred.");

        // Out-of-range requests are clamped rather than refused, so 130 becomes 100 and -10
        // becomes 0.
        level = Math.Clamp(level, 0, 100);
        player.SetVolume(level / 100.0);
        return new VoiceResult(true, $"Volume {level}.");
    }

    private VoiceResult Autoplay(JsonElement args)
    {
        // A missing "on" means turn it on. Turning autoplay off skips the allowed check.
        var on = Bool(args, "on") ?? true;
        if (on && !player.Snapshot().AutoplayAllowed)
            return new VoiceResult(false, "Autoplay is a torreNex Pro feature.");
        player.SetAutoplay(on, null);
        return new VoiceResult(true, on ? "Autoplay is on." : "Autoplay is off.");
    }

    // ---------- shaping ----------

    private static PlayerArtist ToPlayerArtist(CatalogArtist a) => new(a.Id, a.Name, a.Genre, a.ImageUrl);

    /// The first of several credited artists; a list of names is a transcript rather than a confirmation.
    private static string LeadArtist(string artist) => Player.ArtistNames.Lead(artist);

    /// <summary>
    /// This version speaks the raw request in the online not-found reply.
    /// </summary>
    private static string Spoken(string query, string? artist) =>
        artist == null ? query : $"{query} by {artist}";

    // ---------- tool call args ----------

    private static string? Text(JsonElement args, string name)
    {
        // Anything other than an object holding a non-empty string gives null. The 200-character
        // cut happens before trimming, so whitespace-only input comes back as an empty string
        // rather than null.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString();
            if (!string.IsNullOrEmpty(s)) return (s.Length > 200 ? s[..200] : s).Trim();
        }
        return null;
    }

    /// <summary>
    /// Only JSON true and false count. A string such as "true" gives null, and callers then apply
    /// their own default.
    /// </summary>
    private static bool? Bool(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var el) &&
        (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
            ? el.GetBoolean()
            : null;

    /// <summary>
    /// Fractional numbers are rounded, so 42.6 becomes 43. A non-number, such as the string "50",
    /// gives null.
    /// </summary>
    private static int? Int(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var el) &&
        el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d)
            ? (int)Math.Round(d)
            : null;
}

/// <summary>Whether a voice command worked, and the sentence to speak back.</summary>
public sealed record VoiceResult(bool Ok, string Say);
