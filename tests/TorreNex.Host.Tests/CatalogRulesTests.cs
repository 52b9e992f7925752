using Microsoft.Extensions.Logging.Abstractions;
using TorreNex.Host.Catalog;
using TorreNex.Host.Player;

namespace TorreNex.Host.Tests;

public class CatalogRulesTests
{
    private static CatalogStore Store(string? v1 = null) =>
        new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "torrenex.db"), v1, NullLogger<CatalogStore>.Instance);

    [Fact]
    public void Rekeying_a_song_onto_an_existing_one_merges_counts_and_follows_playlists_and_history()
    {
        var store = Store(V1Database.Create(Directory.CreateTempSubdirectory().FullName));
        var waterloo = store.Load().Artists.Single(a => a.Name == "ABBA").Tracks.Single(t => t.TrackId == "100");
        store.Record(new PlayRecord(waterloo, new PlayerArtist(7, "ABBA", "Pop", ""), false, "kiosk", DateTimeOffset.UtcNow));

        Assert.True(store.ReplaceTrackId("apple", "100", "101"));

        // 101 absorbs 100: one track left, both playlist entries and the history point at it.
        Assert.Equal(["101"], store.Load().Artists.Single(a => a.Name == "ABBA").Tracks.Select(t => t.TrackId));
        var friday = store.GetPlaylist(store.Playlists().Single(p => p.Name == "Friday").Id)!;
        Assert.All(friday.Tracks, t => Assert.Equal("101", t.TrackId));
        Assert.Equal("101", store.History().Single().Track.TrackId);
        // v1's 5 plays of 100 and 9 of 101 add up, so the top entry is 101 alone, on 14 plus the new play.
        Assert.Equal(["101"], store.TopPlayed().Select(t => t.TrackId));
        Assert.Equal(14, store.LoadAutoplayData(DateTimeOffset.MinValue)!.V1Counts!.Single(c => c.TrackId == "101").Plays);

        Assert.False(store.ReplaceTrackId("apple", "100", "101"));
        Assert.False(store.ReplaceTrackId("apple", "101", "101"));
    }

    private static readonly CatalogSnapshot Library = new(["Rock", "Hip-Hop/Rap"],
    [
        new CatalogArtist(1, "Tom Petty", "Rock", "", [
            new CatalogTrack("apple", "1", "song", "Free Fallin'", "Tom Petty", "Full Moon Fever", ""),
            new CatalogTrack("apple", "2", "song", "Learning to Fly", "Tom Petty", "Into the Great Wide Open", "")]),
        new CatalogArtist(2, "The Stills", "Rock", "", [
            new CatalogTrack("apple", "3", "song", "Lola Stars and Stripes", "The Stills", "Logic Will Break Your Heart", "")]),
        new CatalogArtist(3, "Princess Nokia", "Hip-Hop/Rap", "", [
            new CatalogTrack("apple", "4", "song", "Tomboy", "Princess Nokia", "1992 Deluxe", "")]),
    ]);

    [Fact]
    public void Search_ranks_names_over_genres_and_carries_an_artists_songs()
    {
        var hits = LibrarySearch.Search(Library, "tom petty");
        Assert.Equal("Tom Petty", hits.Artists[0].Artist.Name);
        Assert.Equal(4, hits.Artists[0].Score);
        // Both songs come along with their artist; "Tomboy" matches neither word fully ("petty" is missing).
        Assert.Equal(["1", "2"], hits.Tracks.Select(t => t.Track.TrackId).Order());

        // A title hit ranks above songs carried by the artist.
        Assert.Equal("2", LibrarySearch.Search(Library, "learning fly").Tracks[0].Track.TrackId);
        // "prince" is a prefix of "Princess"; "the" is dropped, so "the stills" is the exact name.
        Assert.Equal("Princess Nokia", LibrarySearch.Search(Library, "prince").Artists.Single().Artist.Name);
        Assert.Equal(4, LibrarySearch.Score(LibrarySearch.QueryWords("the stills"), "Stills"));
        // A genre names its artists, a slash-separated part of it too, scoring below any name match.
        Assert.Equal(1, LibrarySearch.Search(Library, "rap").Artists.Single().Score);
        // Words spread over title, artist and album still find the song.
        Assert.Equal("3", LibrarySearch.Search(Library, "lola logic").Tracks.Single().Track.TrackId);
    }

    [Fact]
    public void The_typo_pass_runs_only_when_nothing_matches_exactly()
    {
        // "petey" is no prefix of anything: the typo pass finds "petty" (two edits, allowed from five letters).
        Assert.Equal("Tom Petty", LibrarySearch.Search(Library, "tom petey").Artists[0].Artist.Name);
        // Short words tolerate no typos.
        Assert.Empty(LibrarySearch.Search(Library, "lila").Tracks);
        // An exact hit suppresses every fuzzy result: "fly" alone finds one song, not "fallin'" by typo.
        Assert.Single(LibrarySearch.Search(Library, "fly").Tracks);
        // Matching any one word (the voice form) versus all of them.
        Assert.True(LibrarySearch.MatchesAll(["tom", "jones"], matchAnyWord: true, ["Tom Petty"]));
        Assert.False(LibrarySearch.MatchesAll(["tom", "jones"], matchAnyWord: false, ["Tom Petty"]));
    }
}
