/*
 * Immutable positional records that carry account, licence, URL, token, voice and billing data.
 * They hold no logic and compare by value.
 */
namespace TorreNex.Host.Account;

public sealed record AccountInfo(string Email, string Name, bool IsNew);
public sealed record LicenceResponse(string Licence, string Plan, string Status, DateTimeOffset ExpiresUtc);
public sealed record UrlResponse(string Url);
public sealed record AppleTokenResponse(string Token, DateTimeOffset ExpiresUtc);
public sealed record VoiceStatusResponse(string? Jukebox, bool ThisJukebox, bool Pro);
public sealed record VoiceCommandResponse(long Id, string Kind, string Args);
public sealed record VoiceSendResponse(string Status, bool Ok, string Say);
/// <summary>
/// Amount, Currency and Interval may be null, while IntervalCount always holds a number.
/// </summary>
public sealed record BillingPlan(string Plan, long? Amount, string? Currency, string? Interval, int IntervalCount);
