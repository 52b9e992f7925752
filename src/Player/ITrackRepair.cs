using TorreNex.Host.Catalog;

namespace TorreNex.Host.Player;

/// <summary>Resolves a queued track that refuses to play into a replacement that does.</summary>
public interface ITrackRepair
{
	/// <summary>Null when no replacement is found.</summary>
	Task<CatalogTrack?> RepairAsync(CatalogTrack track, CancellationToken ct);
}
