namespace TorreNex.Host.Music;

/// <summary>
/// The music services' public client ids, bound from the "Clients" section. A Spotify Client ID
/// saved in Settings takes precedence over this one.
/// </summary>
public sealed class ServiceClientOptions
{
    public string? SpotifyClientId { get; set; }
    public string? TidalClientId { get; set; }
}
