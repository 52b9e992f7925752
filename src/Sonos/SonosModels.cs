// What the HTTP layer and the page see.
namespace TorreNex.Host.Sonos;

/// <summary>
/// Volume is passed through as the service reports it; HasLineIn decides which devices the settings
/// route accepts as an input.
/// </summary>
public sealed record SonosRoom(string Uuid, string Name, int Volume, bool HasLineIn, bool HasTv);

public sealed record SonosSource(string Kind, string? DeviceUuid, string Label);
