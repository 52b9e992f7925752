/*
 * Immutable record bundling status flags and message, an optional Input device, groups, line-in
 * devices and update time.
 */
namespace TorreNex.Host.Sonos;

public sealed record SonosSnapshot(
    bool Enabled,
    bool Allowed,
    string Status,
    string Message,
    SonosDevice? Input,
    IReadOnlyList<SonosGroup> Groups,
    IReadOnlyList<SonosDevice> LineInDevices,
    DateTimeOffset UpdatedUtc);
