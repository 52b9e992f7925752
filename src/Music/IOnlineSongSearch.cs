using TorreNex.Host.Catalog;

namespace TorreNex.Host.Music;

/// <summary>Online-only song search.</summary>
public interface IOnlineSongSearch
{
    /// <summary>Searches the online catalogue for songs matching <paramref name="term"/>, returning one
    /// candidate per result.</summary>
    Task<IReadOnlyList<CatalogTrack>> SearchSongsAsync(string term, int limit, CancellationToken ct);
}
