using TorreNex.Host.Catalog;

namespace TorreNex.Host.Music;

/// <summary>
/// Picks the right catalogue for a "suggest a song" search, gated by the same
/// per-service toggles that gate the music:
/// <list type="bullet">
/// <item><description>Apple Music in use, the catalogue available and the Apple
/// search returning songs → Apple only.</description></item>
/// <item><description>Otherwise → Spotify only.</description></item>
/// </list>
/// <para>Catalogue-only — it returns plain <see cref="CatalogTrack"/>s with no
/// stream attached.</para>
/// </summary>
public sealed class OnlineSongSearch : IOnlineSongSearch
{
    private MusicProxy _music;

    private AppleConnection _apple;

    public OnlineSongSearch(MusicProxy music, AppleConnection apple)
    {
        _music = music;
        _apple = apple;
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<CatalogTrack>> SearchSongsAsync(string term, int limit, System.Threading.CancellationToken ct)
    {
        // Stays null when Apple Music is off or the catalogue is unavailable, which sends the
        // search straight to Spotify.
        System.Collections.Generic.IReadOnlyList<CatalogTrack> appleSongs = null;
        if (_music.AppleAvailable && _apple.InUse)
        {
            appleSongs = await _music.SearchAppleSongsAsync(term, limit, ct);
        }
        // An empty Apple result counts as a miss too, so a search that finds nothing there still
        // gets a Spotify answer instead of an empty list.
        if (appleSongs != null && appleSongs.Count > 0)
        {
            return appleSongs;
        }
        return await _music.SearchSpotifySongsAsync(term, limit, ct);
    }
}
