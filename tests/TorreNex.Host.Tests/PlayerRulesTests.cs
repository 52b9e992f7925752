/*
 * Unit-tests PlayerService over a temporary CatalogStore holding four library songs with ids "1"
 * to "4". Songs are added, skipped and given progress reports from a claimed output, then the test
 * checks the queue order and what the store records. Play history and skips are written
 * asynchronously, so the tests poll or wait before reading the store.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TorreNex.Host.Catalog;
using TorreNex.Host.Player;

namespace TorreNex.Host.Tests;

public class PlayerRulesTests
{
    private readonly CatalogStore _store = new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "torrenex.db"),
        null, NullLogger<CatalogStore>.Instance);

    public PlayerRulesTests()
    {
        // Seeds four songs from the same source and artist, tagged Rock, into a fresh database for
        // each test instance.
        foreach (var id in new[] { "1", "2", "3", "4" })
            _store.AddToLibrary(new LibraryAdd(new CatalogTrack("apple", id, "song", "Song " + id, "Band", "", ""),
                "Band", null, null, "Rock"));
    }

    /// <summary>
    /// The same store is also passed as the last two constructor arguments.
    /// </summary>
    private PlayerService Player() =>
        new(_store, new FreePlan(), NullLogger<PlayerService>.Instance, _store, _store);

    /// <summary>
    /// Flattens a snapshot into the current track id followed by the queue ids, with an empty
    /// string when nothing is current.
    /// </summary>
    private static string[] Ids(PlayerState s) => [s.Current?.Track.TrackId ?? "", .. s.Queue.Select(e => e.Track.TrackId)];

    [Fact]
    public void Now_replaces_the_song_playing_and_leaves_the_queue_alone()
    {
        var player = Player();
        player.Add("apple", "1", "kiosk");
        player.Add("apple", "2", "kiosk");
        // The source is matched without regard to case; Now replaces song "1" with "3", drops "1"
        // and leaves "2" queued.
        Assert.Equal(PlayerService.AddResult.Started, player.Add("APPLE", "3", "kiosk", PlayerService.AddMode.Now));
        Assert.Equal(["3", "2"], Ids(player.Snapshot()));
    }

    [Fact]
    public async Task A_play_counts_once_past_the_threshold_and_only_early_skips_count()
    {
        var player = Player();
        // Claims the output "tv" so that progress reports sent from "tv" are accepted.
        player.ClaimOutput("tv");
        player.Add("apple", "1", "kiosk");
        var key = player.Snapshot().Current!.Key;
        player.Progress(key, 29, 300, "tv");
        // The pause gives an asynchronous history write time to land, proving that 29 s of 300 did
        // not count.
        await Task.Delay(200);
        Assert.Empty(_store.History());
        // Passing 31 s records the play once; the report at 45 s adds nothing.
        player.Progress(key, 31, 300, "tv");
        player.Progress(key, 45, 300, "tv");
        // A 20-second jingle counts at half its length.
        player.Add("apple", "2", "kiosk", PlayerService.AddMode.Now);
        player.Progress(player.Snapshot().Current!.Key, 10, 20, "tv");
        // Polls until both plays are recorded, then waits a little more to catch any extra write.
        await Jukebox.Until(() => Task.FromResult(_store.History()), h => h.Count == 2);
        await Task.Delay(200);
        // History lists the newest play first.
        Assert.Equal(["2", "1"], _store.History().Select(h => h.Track.TrackId));

        // Skipped at 10 s counts as a skip; at 70 s it does not.
        player.Add("apple", "3", "kiosk");
        // Song "2" last reported 10 s when Next moved past it, so it is recorded as a skip.
        player.Next();
        player.Progress(player.Snapshot().Current!.Key, 70, 300, "tv");
        player.Add("apple", "4", "kiosk");
        // Song "3" had reached 70 s, so this Next is not a skip, and only one skip is stored.
        player.Next();
        await Jukebox.Until(() => Task.FromResult(_store.LoadAutoplayData(DateTimeOffset.MinValue)!.Skips), s => s.Count > 0);
        await Task.Delay(200);
        var skip = Assert.Single(_store.LoadAutoplayData(DateTimeOffset.MinValue)!.Skips);
        Assert.Equal(("2", 10.0), (skip.TrackId, skip.Position));
    }
}
