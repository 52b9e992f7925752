using System.Text.Json;
using System.Threading.Channels;
using TorreNex.Host.Account;
using TorreNex.Host.Catalog;
using TorreNex.Host.Install;
using Microsoft.Extensions.Logging;

namespace TorreNex.Host.Player;

/// <summary>The queue and playback state that every connected browser controls. Autoplay lives
/// here rather than in a UI so it keeps going after someone closes the app: it is a service, and
/// a service has no window.</summary>
public sealed class PlayerService
{
    /// <summary>After this long the output is considered gone, and any other window may take it
    /// over.</summary>
    public static readonly TimeSpan OutputTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long a track must play before it is recorded in the play history; a track
    /// shorter than twice this is recorded at half its length instead.</summary>
    public static readonly TimeSpan CountsAsPlayed = TimeSpan.FromSeconds(30);

    /// <summary>The autoplay brain is rebuilt after this long, or sooner when the catalog changes,
    /// so new play history is picked up.</summary>
    private static readonly TimeSpan BrainFreshFor = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan SkipWithin = TimeSpan.FromSeconds(60);

    private sealed record Saved(QueueEntry? Current, List<QueueEntry> Queue, bool Autoplay,
        List<string> AutoplayGenres, double Volume, long NextKey, List<string> Recent,
        bool SmartPlay = true);

    private static readonly JsonSerializerOptions SaveJson = new(JsonSerializerDefaults.Web);

    private const int RecentLimit = 50;

    private readonly ICatalogSource catalog;
    private readonly IEntitlements account;
    private readonly ILogger<PlayerService> log;
    private readonly IPlayerStateStore? _store;
    private readonly IPlayHistory? _history;
    private readonly ITrackRepair? _repair;
    private readonly object gate = new();
    private readonly List<QueueEntry> _queue = [];
    private readonly LinkedList<string> _recent = [];
    private readonly List<Channel<PlayerState>> _subscribers = [];
    private string? _lastSaved;
    private QueueEntry? _current;
    private bool _playing;
    private double _position;
    private double _duration;
    private bool _autoplay;
    private PlayerError? _lastError;
    private PlayerSeek? _seek;
    private long _version;
    private long _nextKey;
    private long _seekId;
    private string? _outputId;
    private DateTimeOffset _outputSeen;
    private bool _partyMode;
    private double _volume = 0.8;
    private List<string> _autoplayGenres = [];
    private long _countedKey = -1;
    private bool _smartPlay = true;
    private AutoplayBrain _brain = AutoplayBrain.Empty;
    private DateTimeOffset _brainBuilt = DateTimeOffset.MinValue;
    private long _brainCatalog = -1;

    public enum AddResult { Started, Queued, NotFound }

    public enum AddMode { End, Next, Now }

    public PlayerService(ICatalogSource catalog, IEntitlements account, ILogger<PlayerService> log,
        IPlayerStateStore? store = null, IPlayHistory? history = null, ITrackRepair? repair = null)
    {
        this.catalog = catalog;
        this.account = account;
        this.log = log;
        _store = store;
        _history = history;
        _repair = repair;
        Restore();
        catalog.Changed += () =>
        {
            lock (gate) Publish();
        };
    }

    // --- State ---------------------------------------------------------

    public PlayerState Snapshot()
    {
        lock (gate) return BuildState();
    }

    /// <summary>Bounded per connection because a page that stops reading must not grow memory;
    /// dropping oldest is safe because every message here is the whole state, so the newest one
    /// supersedes the rest.</summary>
    public ChannelReader<PlayerState> Subscribe(CancellationToken ct)
    {
        // Eight slots per subscriber; older states are dropped when a reader falls behind.
        var channel = Channel.CreateBounded<PlayerState>(new BoundedChannelOptions(8)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        });
        lock (gate)
        {
            _subscribers.Add(channel);
            // A new subscriber gets the current state immediately rather than waiting for the next
            // change.
            channel.Writer.TryWrite(BuildState());
        }
        ct.Register(() =>
        {
            lock (gate) _subscribers.Remove(channel);
            channel.Writer.TryComplete();
        });
        return channel.Reader;
    }

    // --- Queue ---------------------------------------------------------

    /// <summary>Plays now when nothing is, matching "tap Play": every surface calls this with the
    /// same intention.</summary>
    public AddResult Add(string source, string trackId, string? addedBy, AddMode mode = AddMode.End)
    {
        var hit = Find(source, trackId);
        return hit is null ? AddResult.NotFound : Enqueue(hit.Value.track, hit.Value.artist, addedBy, mode);
    }

    /// <summary>For tracks the catalog does not know.</summary>
    public AddResult AddExternal(CatalogTrack track, PlayerArtist artist, string? addedBy,
        AddMode mode = AddMode.End)
        => Enqueue(track, artist, addedBy, mode);

    private AddResult Enqueue(CatalogTrack track, PlayerArtist artist, string? addedBy, AddMode mode)
    {
        lock (gate)
        {
            // Any manual add drops waiting autoplay picks so the new entry is not stuck behind
            // one; Publish adds a fresh pick only if the queue runs empty.
            DropAutoplayPicksLocked();
            var entry = NewEntry(track, artist, false, addedBy);
            if (_current is null || mode == AddMode.Now)
            {
                StartLocked(entry);
                Publish();
                return AddResult.Started;
            }
            // Next inserts at the front, ahead of other queued entries.
            if (mode == AddMode.Next) _queue.Insert(0, entry);
            else _queue.Add(entry);
            Publish();
            return AddResult.Queued;
        }
    }

    /// <summary>For "Play all" / "Add all": the ids arrive already resolved so a playlist on
    /// Spotify builds its queue from the ids in that playlist, not from whatever matches the
    /// same name in this catalog.</summary>
    public int AddList(IReadOnlyList<(CatalogTrack track, PlayerArtist artist)> items,
        string? addedBy, bool playNow)
    {
        if (items.Count == 0) return 0;
        lock (gate)
        {
            DropAutoplayPicksLocked();
            var entries = items.Select(i => NewEntry(i.track, i.artist, false, addedBy)).ToList();
            if (playNow)
            {
                // The first item plays at once and the rest go in front of anything already
                // queued, in their given order.
                StartLocked(entries[0]);
                _queue.InsertRange(0, entries.Skip(1));
            }
            else
            {
                _queue.AddRange(entries);
                // Appending to an idle player starts the first queued entry, as if Play were
                // pressed.
                if (_current is null) AdvanceLocked();
            }
            Publish();
            return entries.Count;
        }
    }

    public int AddArtist(long artistId, string? addedBy)
    {
        var artist = catalog.Load()?.Artists.FirstOrDefault(a => a.Id == artistId);
        if (artist is null) return 0;
        lock (gate)
        {
            DropAutoplayPicksLocked();
            foreach (var t in artist.Tracks)
                _queue.Add(NewEntry(t, ToPlayerArtist(artist), false, addedBy));
            if (_current is null) AdvanceLocked();
            Publish();
            return artist.Tracks.Count;
        }
    }

    public int PendingFrom(string addedBy)
    {
        lock (gate) return _queue.Count(e => e.AddedBy == addedBy);
    }

    /// <summary>Applies whether something is playing or not: skipping in silence would otherwise
    /// wait for pressing play.</summary>
    public void Next()
    {
        lock (gate)
        {
            RecordSkipLocked();
            AdvanceLocked();
            Publish();
        }
    }

    /// <summary>Jump the queue: the current track is recorded as skipped and the chosen entry
    /// starts.</summary>
    public bool PlayQueued(long key)
    {
        lock (gate)
        {
            var i = _queue.FindIndex(e => e.Key == key);
            if (i < 0) return false;
            var entry = _queue[i];
            _queue.RemoveAt(i);
            RecordSkipLocked();
            StartLocked(entry);
            Publish();
            return true;
        }
    }

    /// <summary>Play with nothing loaded takes the next queued entry; that is what pressing Play
    /// on an idle player means.</summary>
    public void SetPlaying(bool playing)
    {
        lock (gate)
        {
            // Play with nothing loaded advances; pause with nothing loaded is a no-op apart from
            // the publish.
            if (_current is null && playing) AdvanceLocked();
            else if (_current is not null) _playing = playing;
            Publish();
        }
    }

    public void ShuffleQueue()
    {
        lock (gate)
        {
            if (_queue.Count < 2) return;
            var shuffled = _queue.OrderBy(_ => Random.Shared.Next()).ToList();
            _queue.Clear();
            _queue.AddRange(shuffled);
            Publish();
        }
    }

    public bool Move(long key, int by)
    {
        lock (gate)
        {
            var i = _queue.FindIndex(e => e.Key == key);
            if (i < 0) return false;
            // Moves past either end are clamped to the first or last slot; a move that lands where
            // it started publishes nothing.
            var to = Math.Clamp(i + by, 0, _queue.Count - 1);
            if (to == i) return true;
            var entry = _queue[i];
            _queue.RemoveAt(i);
            _queue.Insert(to, entry);
            Publish();
            return true;
        }
    }

    public void ClearQueue()
    {
        lock (gate)
        {
            if (_queue.Count == 0) return;
            _queue.Clear();
            Publish();
        }
    }

    public bool Remove(long key)
    {
        lock (gate)
        {
            var removed = _queue.RemoveAll(e => e.Key == key) > 0;
            if (removed) Publish();
            return removed;
        }
    }

    /// <summary>Applied here at once rather than on the next progress beat; the output window
    /// moves when it sees the new seek.</summary>
    public bool Seek(double position)
    {
        lock (gate)
        {
            // Refused until a duration has been reported, and for NaN input.
            if (_current is null || _duration <= 0 || double.IsNaN(position)) return false;
            // Clamped one second short of the end so a seek cannot land exactly at the end; a
            // track shorter than a second clamps to zero.
            _position = Math.Clamp(position, 0, Math.Max(0, _duration - 1));
            // Each seek gets a new id so the output window can tell a repeated seek to the same
            // position from one it already applied.
            _seek = new PlayerSeek(++_seekId, _current.Key, _position);
            Publish();
            return true;
        }
    }

    public bool SetArtist(long key, PlayerArtist artist)
    {
        lock (gate)
        {
            if (_current?.Key == key) _current = _current with { Artist = artist };
            else
            {
                var i = _queue.FindIndex(e => e.Key == key);
                if (i >= 0) _queue[i] = _queue[i] with { Artist = artist };
                else return false;
            }
            Publish();
            return true;
        }
    }

    public void SetVolume(double volume)
    {
        lock (gate)
        {
            _volume = Math.Clamp(volume, 0, 1);
            Publish();
        }
    }

    public void SetAutoplay(bool on, IEnumerable<string>? genres, bool? smart = null)
    {
        lock (gate)
        {
            var wasOn = _autoplay;
            _autoplay = on;
            // Duplicate genres are removed; passing null keeps the current list.
            if (genres is not null) _autoplayGenres = genres.Distinct().ToList();
            if (smart is not null) _smartPlay = smart.Value;
            DropAutoplayPicksLocked();
            // Turning autoplay on with nothing loaded starts a pick at once; already-on or a
            // playing track leaves playback as is.
            if (on && !wasOn && _current is null) AdvanceLocked();
            Publish();
        }
    }

    // --- Machine -------------------------------------------------------

    /// <summary>Audio may only leave one window: each window holds the full queue, and two
    /// playing at once would both be heard. This makes the given window the output.</summary>
    public void ClaimOutput(string outputId)
    {
        lock (gate) ClaimOutputLocked(outputId);
    }

    private void ClaimOutputLocked(string outputId)
    {
        // The timestamp is refreshed even when the window already owns output, so a re-claim
        // counts as a heartbeat.
        _outputSeen = DateTimeOffset.UtcNow;
        if (_outputId == outputId) return;
        log.LogInformation("Audio output moved to window {OutputId}", outputId);
        _outputId = outputId;
        Publish();
    }

    /// <summary>A window that is not the output takes over only when there is none, or the
    /// current one has been quiet for longer than <see cref="OutputTimeout"/>.</summary>
    public bool Heartbeat(string outputId)
    {
        lock (gate)
        {
            if (_outputId == outputId)
            {
                _outputSeen = DateTimeOffset.UtcNow;
                return true;
            }
            // Takeover happens when no output is set or the current one has been silent for more
            // than 30 seconds.
            if (_outputId is null || DateTimeOffset.UtcNow - _outputSeen > OutputTimeout)
            {
                ClaimOutputLocked(outputId);
                return true;
            }
            return false;
        }
    }

    private bool IsOutput(string? outputId) => outputId is not null && outputId == _outputId;

    /// <summary>Only the output window's report for the current track counts; ending the last
    /// track leaves nothing playing unless autoplay picks one.</summary>
    public void Ended(long key, string? outputId)
    {
        lock (gate)
        {
            // Reports from any other window, or for a track that is no longer current, are ignored
            // so two windows cannot advance the queue twice.
            if (!IsOutput(outputId) || _current?.Key != key) return;
            AdvanceLocked();
            Publish();
        }
    }

    public void Progress(long key, double position, double duration, string? outputId)
    {
        lock (gate)
        {
            if (!IsOutput(outputId) || _current?.Key != key) return;
            // A progress beat also keeps the output alive, so a playing window needs no separate
            // heartbeat.
            _outputSeen = DateTimeOffset.UtcNow;
            _position = position;
            _duration = duration;
            RecordPlayLocked();
            Publish();
        }
    }

    /// <summary>A track that is no longer available is looked up again or skipped with a message.
    /// Anything else (DRM, a player that will not start) cannot be fixed by quietly choosing a
    /// different track, so it is shown and playback pauses.</summary>
    public void Failed(long key, string message, string? outputId, bool unavailable = false)
    {
        lock (gate)
        {
            if (!IsOutput(outputId) || _current?.Key != key) return;
            log.LogWarning("Playback failed for {Title}: {Message}", _current.Track.Title, message);
            if (unavailable) RepairOrSkipLocked(_current);
            else
            {
                _lastError = new PlayerError(key, message, DateTimeOffset.UtcNow);
                _playing = false;
                Publish();
            }
        }
    }

    /// <summary>Services re-issue track ids, and queues built before then keep the old id. The
    /// track is looked up again in the background; if it is found, it restarts on the new id,
    /// otherwise it is skipped.</summary>
    private void RepairOrSkipLocked(QueueEntry entry)
    {
        if (_repair is null) { SkipUnavailableLocked(entry); return; }
        // Runs off the lock so a slow lookup never blocks other callers; the track stays current
        // with its error unrecorded until the result comes back.
        _ = Task.Run(async () =>
        {
            CatalogTrack? found = null;
            try
            {
                // The 15-second limit bounds how long a failed track can sit as current before it
                // is repaired or skipped.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                found = await _repair.RepairAsync(entry.Track, timeout.Token);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Couldn't look up {Title} again.", entry.Track.Title);
            }
            lock (gate)
            {
                // The lookup ran outside the lock, so the player may have moved on meanwhile; a
                // result for a track that is no longer current is dropped rather than restarting
                // it.
                if (_current?.Key != entry.Key) return;
                if (found is null) { SkipUnavailableLocked(entry); return; }

                // Still the right track: restart it on the new id, and give queued copies of the
                // old id the new one too.
                StartLocked(NewEntry(found, entry.Artist, entry.Auto, entry.AddedBy));
                // Queued copies are matched on the old id and rewritten to the found track; they
                // keep their own keys, so their place in the queue does not change.
                for (var i = 0; i < _queue.Count; i++)
                    if (_queue[i].Track.Source == found.Source && _queue[i].Track.TrackId == entry.Track.TrackId)
                        _queue[i] = _queue[i] with { Track = found };
                Publish();
            }
        });
    }

    private void SkipUnavailableLocked(QueueEntry entry)
    {
        var service = entry.Track.Source == "spotify" ? "Spotify" : "Apple Music";
        _lastError = new PlayerError(entry.Key, $"\"{entry.Track.Title}\" isn't on {service} any more. Skipped it.", DateTimeOffset.UtcNow);
        AdvanceLocked();
        Publish();
    }

    /// <summary>Recorded once per track on the first beat past the threshold. Clamped at half a
    /// track so a 20-second jingle counts and the same jingle finished early does not.</summary>
    private void RecordPlayLocked()
    {
        if (_history is null || _current is not { } entry || entry.Key == _countedKey) return;
        // Threshold is the lesser of 30 seconds and half the duration: a 20-second track counts at
        // 10 seconds, a 6-minute track at 30. With no known duration the full 30 seconds apply.
        var threshold = _duration > 0 ? Math.Min(CountsAsPlayed.TotalSeconds, _duration / 2) : CountsAsPlayed.TotalSeconds;
        if (_position < threshold) return;
        // Marking the key before queuing the write keeps later progress beats from recording the
        // same play twice.
        _countedKey = entry.Key;
        var play = new PlayRecord(entry.Track, entry.Artist, entry.Auto, entry.AddedBy, DateTimeOffset.UtcNow);
        // The history write runs off the lock on the thread pool so disk work never holds up the
        // player; a failure is only logged.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { _history.Record(play); }
            catch (Exception ex) { log.LogWarning(ex, "Couldn't save {Title} to the play history.", play.Track.Title); }
        });
    }

    // --- Internals -----------------------------------------------------

    private void AdvanceLocked()
    {
        // Queued entries always take priority over autoplay picks.
        if (_queue.Count > 0)
        {
            var next = _queue[0];
            _queue.RemoveAt(0);
            StartLocked(next);
            return;
        }
        if (AutoplayActive() && PickAutoplay() is { } pick)
        {
            StartLocked(pick);
            return;
        }
        // Nothing left to play: state resets to idle with position and duration at zero.
        _current = null;
        _playing = false;
        _position = _duration = 0;
    }

    private void StartLocked(QueueEntry entry)
    {
        _current = entry;
        _playing = true;
        _position = _duration = 0;
        _recent.AddFirst(Key(entry.Track));
        while (_recent.Count > RecentLimit) _recent.RemoveLast();
    }

    private bool AutoplayActive() => _autoplay && account.Has(ProFeature.Autoplay);

    /// <summary>Only autoplay's own picks go; everything else in the queue was put there by
    /// someone.</summary>
    private void DropAutoplayPicksLocked()
    {
        _queue.RemoveAll(e => e.Auto);
    }

    /// <summary>Keeps one autoplay pick waiting once the queue runs empty, so the next track is
    /// visible ahead of time; with autoplay off, waiting picks go.</summary>
    private void EnsureAutoplayPickLocked()
    {
        if (!AutoplayActive()) { DropAutoplayPicksLocked(); return; }
        if (_current is null || _queue.Count > 0) return;
        if (PickAutoplay() is { } pick) _queue.Add(pick);
    }

    /// <summary>Picks from the chosen genres, never a recently played track or the one playing
    /// now; with smart play on, the brain weighs the candidates.</summary>
    private QueueEntry? PickAutoplay()
    {
        var snapshot = catalog.Load();
        if (snapshot is null) return null;
        var playing = _current is null ? null : Key(_current.Track);
        // An empty genre list means every genre qualifies.
        var pool = snapshot.Artists
            .Where(a => _autoplayGenres.Count == 0 || _autoplayGenres.Contains(a.Genre, StringComparer.OrdinalIgnoreCase))
            .SelectMany(a => a.Tracks.Select(t => (artist: a, track: t)))
            .Where(x => !_recent.Contains(Key(x.track)) && Key(x.track) != playing)
            .ToList();
        if (pool.Count == 0) return null;
        var brain = _smartPlay ? Brain(snapshot) : AutoplayBrain.Empty;
        // Only a positive artist id is passed as the previous artist; ids of zero or below are
        // treated as no artist.
        var after = _current?.Artist is { Id: > 0 } a ? a.Id : (long?)null;
        var at = DateTimeOffset.UtcNow;
        var pick = pool[AutoplayBrain.Pick(pool, x => brain.Weight(x.track, x.artist.Id, after, at), Random.Shared)];
        return NewEntry(pick.track, ToPlayerArtist(pick.artist), true, "autoplay");
    }

    private AutoplayBrain Brain(CatalogSnapshot snapshot)
    {
        var at = DateTimeOffset.UtcNow;
        // The cached brain is reused while it is under ten minutes old and the catalog version has
        // not moved; with no history it always stays as is.
        if (_history is null || at - _brainBuilt < BrainFreshFor && _brainCatalog == catalog.Version)
            return _brain;
        try
        {
            _brain = _history.LoadAutoplayData(at - AutoplayBrain.Window) is { } data
                ? AutoplayBrain.Build(data, snapshot, at)
                : AutoplayBrain.Empty;
        }
        catch (Exception ex)
        {
            // On failure the previous brain is kept, and the build time is still stamped below, so
            // the read is not retried on every pick for ten minutes.
            log.LogWarning(ex, "Smart Autoplay couldn't read the play history; picking at random for now.");
        }
        _brainBuilt = at;
        _brainCatalog = catalog.Version;
        return _brain;
    }

    /// <summary>Only an early skip counts: leaving a track after <see cref="SkipWithin"/> says
    /// little about it. A track that failed is not counted as skipped.</summary>
    private void RecordSkipLocked()
    {
        // A skip is only recorded inside the first 60 seconds; a player with no current track
        // records nothing.
        if (_history is null || _current is not { } entry || _position >= SkipWithin.TotalSeconds)
            return;
        // A track whose failure set the last error is not counted as skipped when moving past it.
        if (_lastError?.Key == entry.Key) return;
        var skip = new SkipRecord(entry.Track.Source, entry.Track.TrackId, entry.Auto, _position, DateTimeOffset.UtcNow);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { _history.RecordSkip(skip); }
            catch (Exception ex) { log.LogWarning(ex, "Couldn't save a skip."); }
        });
    }

    private (CatalogTrack track, PlayerArtist artist)? Find(string source, string trackId)
    {
        foreach (var artist in catalog.Load()?.Artists ?? [])
            foreach (var t in artist.Tracks)
                if (t.TrackId == trackId && string.Equals(t.Source, source, StringComparison.OrdinalIgnoreCase))
                    return (t, ToPlayerArtist(artist));
        return null;
    }

    private QueueEntry NewEntry(CatalogTrack track, PlayerArtist artist, bool auto, string? addedBy)
        => new(++_nextKey, track, artist, auto, addedBy);

    private static PlayerArtist ToPlayerArtist(CatalogArtist a) => new(a.Id, a.Name, a.Genre, a.ImageUrl);

    // --- Persistence ----------------------------------------------------

    /// <summary>Called from Publish because that is where every change lands, and the string
    /// compare keeps frequent publishes (progress beats) off the disk: it is touched only when the
    /// queue or settings actually moved.</summary>
    private void SaveIfChangedLocked()
    {
        if (_store is null) return;
        // The recent list is copied so the serialized record holds a plain list; saving compares
        // the whole JSON, so any queue, setting or recent change writes and a pure progress beat
        // does not.
        var saved = JsonSerializer.Serialize(new Saved(_current, _queue, _autoplay, _autoplayGenres, _volume, _nextKey, [.._recent], _smartPlay), SaveJson);
        if (saved == _lastSaved) return;
        try
        {
            _store.Save(saved);
            // Only set after a successful save, so a failed write leaves the old text and the next
            // publish tries again even with identical state.
            _lastSaved = saved;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Couldn't save the queue; it will be retried on the next change.");
        }
    }

    private void Restore()
    {
        if (_store is null) return;
        try
        {
            var json = _store.Load();
            if (json is null) return;
            var saved = JsonSerializer.Deserialize<Saved>(json, SaveJson);
            if (saved is null) return;
            _current = saved.Current;
            // A restored current track starts paused; the restored position and duration are not
            // kept, so it begins at zero until progress arrives.
            _playing = false;
            _queue.AddRange(saved.Queue);
            _autoplay = saved.Autoplay;
            _autoplayGenres = saved.AutoplayGenres;
            _smartPlay = saved.SmartPlay;
            _volume = saved.Volume;
            // The key counter resumes from the saved value so new entries never reuse keys of
            // restored ones.
            _nextKey = saved.NextKey;
            foreach (var r in saved.Recent) _recent.AddLast(r);
            // Seeding with the loaded text means the first publish after start does not rewrite an
            // unchanged file.
            _lastSaved = json;
            log.LogInformation("Restored the queue: {Current}, {Count} waiting",
                _current?.Track.Title ?? "nothing playing", _queue.Count);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            log.LogWarning(ex, "Saved queue was unreadable; starting empty.");
        }
    }

    private PlayerState BuildState() => new(
        _version, _current, _queue.ToList(), _playing, _position, _duration, _volume,
        _autoplay, account.Has(ProFeature.Autoplay), _autoplayGenres.ToList(), _lastError,
        _outputId,
        catalog.Version, account.Has(ProFeature.Lyrics), account.Has(ProFeature.Visualizer),
        _seek, AppInfo.Version, _partyMode, _smartPlay);

    public void SetPartyMode(bool on)
    {
        lock (gate)
        {
            if (_partyMode == on) return;
            _partyMode = on;
            Publish();
        }
    }

    /// <summary>Sends the whole state rather than events, so a client that misses messages (or
    /// reads two publishes late) still converges on the latest state, which for a queue is the
    /// only state worth converging on.</summary>
    private void Publish()
    {
        // Runs before saving and building state so the waiting autoplay pick is both persisted and
        // visible in the same publish.
        EnsureAutoplayPickLocked();
        SaveIfChangedLocked();
        // The version rises on every publish, so a client can tell a newer state from one
        // delivered late.
        _version++;
        var state = BuildState();
        foreach (var channel in _subscribers) channel.Writer.TryWrite(state);
    }

    /// <summary>Identifies a track by its source and id, as kept in the recent list.</summary>
    internal static string Key(CatalogTrack t) => t.Source + ":" + t.TrackId;
}
