using TorreNex.Host.Catalog;
using TorreNex.Host.Player;

namespace TorreNex.Host.Tests;

public class AutoplayBrainTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 21, 0, 0, TimeSpan.Zero);

    private static CatalogTrack Song(string id) => new("apple", id, "song", "Song " + id, "", "", "");

    private static readonly CatalogSnapshot Catalog = new(["Rock", "Jazz"],
    [
        new CatalogArtist(1, "A", "Rock", "", [Song("a1"), Song("a2")]),
        new CatalogArtist(2, "B", "Rock", "", [Song("b1")]),
        new CatalogArtist(3, "C", "Jazz", "", [Song("c1")]),
    ]);

    private static PlayRow Play(string id, double hoursAgo, string? by = "kiosk", bool auto = false) =>
        new("apple", id, auto, by, Now.AddHours(-hoursAgo));

    [Fact]
    public void Plays_lift_skips_sink_and_the_same_artist_is_held_back()
    {
        var brain = AutoplayBrain.Build(new AutoplayData(
            [Play("a1", 3), Play("b1", 2.9), Play("a1", 2), Play("b1", 1.9, by: null), Play("a1", 1.5), Play("c1", 1, auto: true)],
            [new SkipRecord("apple", "a2", true, 5, Now.AddDays(-1))],
            // No adder on a play, and no v1 stats table, are both allowed.
            null), Catalog, Now, TimeZoneInfo.Utc);

        Assert.Equal(1, AutoplayBrain.Empty.Weight(Song("c1"), 3, null));
        Assert.True(brain.Weight(Song("a1"), 1, null) > brain.Weight(Song("b1"), 2, null));
        // Autoplay's own plays teach nothing: c1 stays at the neutral popularity.
        Assert.Equal(1, brain.Weight(Song("c1"), 3, null), 3);
        Assert.True(brain.Weight(Song("a2"), 1, null) < 1);
        // After A, the same artist again is held back, and B (which followed A) is lifted.
        Assert.Equal(0.35 * brain.Weight(Song("a1"), 1, null), brain.Weight(Song("a1"), 1, 1), 6);
        Assert.True(brain.Weight(Song("b1"), 2, 1) > brain.Weight(Song("b1"), 2, null));
        // Guests' plays count half.
        Assert.Equal(0.5, AutoplayBrain.WhoWeight("guest:10.0.0.2"));
    }

    [Fact]
    public void Pick_follows_the_weights_and_falls_back_to_uniform()
    {
        Assert.Equal(-1, AutoplayBrain.Pick(Array.Empty<int>(), _ => 1, new Random(1)));
        Assert.Equal(2, AutoplayBrain.Pick([0, 0, 5], x => x, new Random(1)));
        var seen = Enumerable.Range(0, 200).Select(i => AutoplayBrain.Pick([0, 0, 0], x => x, new Random(i))).ToHashSet();
        Assert.Equal(3, seen.Count);
    }
}
