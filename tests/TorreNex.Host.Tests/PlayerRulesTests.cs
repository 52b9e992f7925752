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
        foreach (var id in new[] { "1", "2", "3", "4" })
            _store.AddToLibrary(new LibraryAdd(new CatalogTrack("apple", id, "song", "Song " + id, "Band", "", ""),
                "Band", null, null, "Rock"));
    }

    private PlayerService Player() =>
        new(_store, new FreePlan(), NullLogger<PlayerService>.Instance, _store, _store);

    private static string[] Ids(PlayerState s) => [s.Current?.Track.TrackId ?? "", .. s.Queue.Select(e => e.Track.TrackId)];

    [Fact]
    public void Add_modes_place_songs_and_a_queued_pick_jumps_ahead()
    {
        var player = Player();
        Assert.Equal(PlayerService.AddResult.Started, player.Add("apple", "1", "kiosk"));
        Assert.Equal(PlayerService.AddResult.Queued, player.Add("apple", "2", "kiosk"));
        player.Add("apple", "3", "kiosk", PlayerService.AddMode.Next);
        Assert.Equal(["1", "3", "2"], Ids(player.Snapshot()));
        // Now replaces what is playing and leaves the queue alone.
        Assert.Equal(PlayerService.AddResult.Started, player.Add("APPLE", "4", "kiosk", PlayerService.AddMode.Now));
        Assert.Equal(["4", "3", "2"], Ids(player.Snapshot()));
        Assert.Equal(PlayerService.AddResult.NotFound, player.Add("apple", "nope", "kiosk"));

        var two = player.Snapshot().Queue[1].Key;
        Assert.True(player.PlayQueued(two));
        Assert.Equal(["2", "3"], Ids(player.Snapshot()));
        Assert.False(player.PlayQueued(two));
    }

    [Fact]
    public void Only_the_output_window_moves_the_queue_on()
    {
        var player = Player();
        player.Add("apple", "1", "kiosk");
        player.Add("apple", "2", "kiosk");
        var key = player.Snapshot().Current!.Key;

        // The first window to beat takes the output; another can't while it is alive.
        Assert.True(player.Heartbeat("tv"));
        Assert.False(player.Heartbeat("kiosk"));
        player.Ended(key, "kiosk");
        Assert.Equal("1", player.Snapshot().Current!.Track.TrackId);
        player.Ended(key, "tv");
        Assert.Equal("2", player.Snapshot().Current!.Track.TrackId);
        // A late report for a track no longer current is ignored.
        player.Ended(key, "tv");
        Assert.Equal("2", player.Snapshot().Current!.Track.TrackId);
        player.ClaimOutput("kiosk");
        Assert.Equal("kiosk", player.Snapshot().OutputId);
    }

    [Fact]
    public async Task A_play_counts_once_past_the_threshold_and_only_early_skips_count()
    {
        var player = Player();
        player.ClaimOutput("tv");
        player.Add("apple", "1", "kiosk");
        var key = player.Snapshot().Current!.Key;
        player.Progress(key, 29, 300, "tv");
        await Task.Delay(200);
        Assert.Empty(_store.History());
        player.Progress(key, 31, 300, "tv");
        player.Progress(key, 45, 300, "tv");
        // A 20-second jingle counts at half its length.
        player.Add("apple", "2", "kiosk", PlayerService.AddMode.Now);
        player.Progress(player.Snapshot().Current!.Key, 10, 20, "tv");
        await Until(() => _store.History().Count == 2);
        await Task.Delay(200);
        Assert.Equal(["2", "1"], _store.History().Select(h => h.Track.TrackId));

        // Skipped at 10 s counts as a skip; at 70 s it does not.
        player.Add("apple", "3", "kiosk");
        player.Next();
        player.Progress(player.Snapshot().Current!.Key, 70, 300, "tv");
        player.Add("apple", "4", "kiosk");
        player.Next();
        await Until(() => _store.LoadAutoplayData(DateTimeOffset.MinValue)!.Skips.Count > 0);
        await Task.Delay(200);
        var skip = Assert.Single(_store.LoadAutoplayData(DateTimeOffset.MinValue)!.Skips);
        Assert.Equal(("2", 10.0), (skip.TrackId, skip.Position));
    }

    [Fact]
    public void The_saved_queue_comes_back_paused_after_a_restart()
    {
        var player = Player();
        player.Add("apple", "1", "kiosk");
        player.Add("apple", "2", "guest:10.0.0.5");
        player.SetVolume(0.3);
        var keys = player.Snapshot().Queue.Select(e => e.Key).ToList();

        var restarted = Player().Snapshot();
        Assert.Equal(["1", "2"], Ids(restarted));
        Assert.False(restarted.Playing);
        Assert.Equal(0.3, restarted.Volume);
        Assert.Equal("guest:10.0.0.5", restarted.Queue.Single().AddedBy);
        // New entries never reuse a restored key.
        var again = Player();
        again.Add("apple", "3", "kiosk");
        Assert.True(again.Snapshot().Queue[^1].Key > keys.Max());
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 50 && !done(); i++) await Task.Delay(50);
    }
}
