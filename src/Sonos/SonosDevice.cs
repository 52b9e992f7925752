namespace TorreNex.Host.Sonos;

/// <summary>
/// Two devices are equal only when both Uuid and Name match.
/// </summary>
public sealed record SonosDevice(string Uuid, string Name);
