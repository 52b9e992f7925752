namespace TorreNex.Host.Catalog;

/// <summary>
/// A catalogue artist with its name, genre, image and tracks.
/// </summary>
public sealed record CatalogArtist(
    long Id,
    string Name,
    string Genre,
    string ImageUrl,
    IReadOnlyList<CatalogTrack> Tracks);
