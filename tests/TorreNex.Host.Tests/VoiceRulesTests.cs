/*
 * Runs VoiceActions against a CatalogStore in a temp file, a PlayerService on the free plan and an
 * online search that returns fixed tracks. It checks which source each play command uses and the
 * sentence spoken back. All steps share one player, so each assert depends on the queue and volume
 * left by the step before.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TorreNex.Host.Catalog;
using TorreNex.Host.Music;
using TorreNex.Host.Player;
using TorreNex.Host.Voice;

namespace TorreNex.Host.Tests;

public class VoiceRulesTests
{
    /// <summary>
    /// Returns the same tracks for any term and ignores the limit, so the order given here decides
    /// which online match is found.
    /// </summary>
    private sealed class Online(params CatalogTrack[] found) : IOnlineSongSearch
    {
        public Task<IReadOnlyList<CatalogTrack>> SearchSongsAsync(string term, int limit, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<CatalogTrack>>(found);
    }

    private static JsonElement Args(object args) => JsonSerializer.SerializeToElement(args);

    [Fact]
    public async Task Voice_commands_play_from_the_library_then_online_and_say_what_happened()
    {
        var store = new CatalogStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "torrenex.db"), null, NullLogger<CatalogStore>.Instance);
        // The library's only song has a bracketed suffix on its title, yet the first reply speaks
        // the title as just Dreams.
        store.AddToLibrary(new LibraryAdd(new CatalogTrack("apple", "1", "song", "Dreams (2004 Remaster)", "Fleetwood Mac", "", ""), "Fleetwood Mac", null, null, "Rock"));
        var player = new PlayerService(store, new FreePlan(), NullLogger<PlayerService>.Instance);
        var voice = new VoiceActions(player, store, new Online(
            new CatalogTrack("spotify", "s2", "song", "Dreams", "Fleetwood Mac, Someone", "", ""),
            new CatalogTrack("spotify", "s1", "song", "Dreams", "The Cranberries", "", "")), NullLogger<VoiceActions>.Instance);

        Assert.Equal(new VoiceResult(true, "Playing Dreams by Fleetwood Mac."), await voice.RunAsync("play", Args(new { query = "dreams", type = "song" }), default));
        // Not the library's artist, so online: the song whose artist any one of the spoken words names.
        Assert.Equal(new VoiceResult(true, "Added Dreams by The Cranberries to the queue."),
            await voice.RunAsync("play", Args(new { query = "dreams", artist = "cranberries band", type = "song", queue = true }), default));
        // The Cranberries song is the only queue entry.
        Assert.Equal("s1", player.Snapshot().Queue.Single().Track.TrackId);

        // The reply states the resulting level.
        Assert.Equal(new VoiceResult(true, "Volume 100."), await voice.RunAsync("volume", Args(new { change = 30 }), default));
        // With no on value, autoplay is refused as a Pro feature on the free plan, while turning
        // it off is allowed.
        Assert.Equal(new VoiceResult(false, "Autoplay is a torreNex Pro feature."), await voice.RunAsync("autoplay", Args(new { }), default));
        Assert.Equal(new VoiceResult(true, "Autoplay is off."), await voice.RunAsync("autoplay", Args(new { on = false }), default));
        // Skipping moves to the queued song and names it.
        Assert.Equal(new VoiceResult(true, "Skipping. Up now, Dreams by The Cranberries."), await voice.RunAsync("next", Args(new { }), default));
        Assert.Equal(new VoiceResult(true, "Paused."), await voice.RunAsync("pause", Args(new { }), default));
        // An unknown command comes back with Ok false.
        Assert.False((await voice.RunAsync("dance", Args(new { }), default)).Ok);
    }
}
