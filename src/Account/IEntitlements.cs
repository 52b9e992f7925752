namespace TorreNex.Host.Account;

/// <summary>
/// Features a Pro plan unlocks; IEntitlements answers for each one.
/// </summary>
public enum ProFeature
{
	Sonos,
	Autoplay,
	GuestApp,
	CrossServicePlaylists,
	PhoneRemote,
	EditSongs,
	Lyrics,
	Visualizer,
	HomeControl,
	Voice,
}

/// <summary>
/// The gate the rest of the host asks whether a Pro feature is available.
/// </summary>
public interface IEntitlements
{
	bool Has(ProFeature feature);
}
