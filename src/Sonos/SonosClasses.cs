namespace TorreNex.Host.Sonos;

/// Shared types for Sonos zone topology and track information.
public sealed record SonosTopologyGroup(string Id, string CoordinatorUuid, IReadOnlyList<SonosMember> Members);
/// <summary>
/// Plain data with no validation; Ip and Uuid are kept as given strings.
/// </summary>
public sealed record SonosMember(string Uuid, string Name, string Ip, bool IsCoordinator);
public sealed record SonosTrack(string Title, string Artist, string Album, string ArtUrl);
