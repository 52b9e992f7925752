using System.Collections.Concurrent;
using TorreNex.Host.Catalog;
using TorreNex.Host.Music;

namespace TorreNex.Host.Player;

// Keeps a profile picture for every artist the jukebox is playing.
// It only fills the entries that lack one: first a match-by-name lookup
// against the library's artists, then Apple iTunes' portrait search.
// Whatever it finds is set on the queue entry itself.
public sealed class ArtistPictureService(
    PlayerService player, ICatalogSource catalog, MusicProxy music, ILogger<ArtistPictureService> log) :
  BackgroundService {

  // Queue entries already tried, and the lookup result per name, so a
  // name is asked for only once.
  private readonly ConcurrentDictionary<long, bool> _tried = new();
  private readonly ConcurrentDictionary<string, PlayerArtist> _byName =
    new(StringComparer.OrdinalIgnoreCase);

  protected override async Task ExecuteAsync(CancellationToken stop) {
    try {
      await foreach (var state in player.Subscribe(stop).ReadAllAsync(stop)) {
        // The current entry is checked along with the queued ones, so it gets a picture too.
        foreach (var entry in (state.Current is null
            ? [] : (QueueEntry[])[state.Current]).Concat(state.Queue))
          if (NeedsPicture(entry) && _tried.TryAdd(entry.Key, true))
            try {
              var found = await FindAsync(entry.Track.Artist, stop);
              if (found is not null) player.SetArtist(entry.Key, found);
            } catch (Exception ex) when (ex is not OperationCanceledException) {
              log.LogWarning(ex, "Couldn't find a picture of {Artist}.", entry.Track.Artist);
            }
        // Clearing lets previously tried entries be looked up again. Their names are mostly
        // answered from the name cache, which keeps misses as null.
        if (_tried.Count > 5000) _tried.Clear();  // bounded, like a memo
      }
    } catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
  }

  // The picture is missing when the artist isn't a library artist and
  // its picture is either empty or just the track's own artwork.
  private static bool NeedsPicture(QueueEntry e) =>
    e.Artist.Id == 0 && (e.Artist.ImageUrl == e.Track.ArtworkUrl || e.Artist.ImageUrl == "");

  // A library artist matching the credit or its lead name first, then
  // Apple's portrait search for the credit, then for the lead name.
  private async Task<PlayerArtist?> FindAsync(string credit, CancellationToken ct) {
    // Null results are cached too, so a name with no picture is not searched again.
    if (_byName.TryGetValue(credit, out var found)) return found;

    var lead = ArtistNames.Lead(credit);
    var library = catalog.Load()?.Artists.FirstOrDefault(
      a => ArtistNames.Same(a.Name, credit) || ArtistNames.Same(a.Name, lead));
    found = library is not null
      ? new PlayerArtist(library.Id, library.Name, library.Genre, library.ImageUrl)
      : await music.AppleArtistPictureAsync(credit, ct) is { } pic
        ? new PlayerArtist(0, credit, "", pic)
        : lead != credit && await music.AppleArtistPictureAsync(lead, ct) is { } alt
          ? new PlayerArtist(0, lead, "", alt)
        : null;

    // Once full, new names are no longer remembered and each is searched afresh.
    if (_byName.Count < 2000) _byName[credit] = found;
    return found;
  }
}
