namespace TorreNex.Host.Player;

/// <summary>The persistence slot for the player's saved state.</summary>
public interface IPlayerStateStore
{
	/// <summary>
	/// Returns the saved JSON text; Save replaces it whole.
	/// </summary>
	string Load();
	void Save(string json);
}
