namespace TorreNex.Host.Account;

/// <summary>What the Settings account section needs, in one shape: who's signed in, their plan,
/// and what their licence permits.</summary>
public sealed record AccountStatus(
    bool SignedIn,
    string? Email,
    /// <summary>A change of login address not yet confirmed — the token was emailed to this.</summary>
    string? PendingEmail,
    string? Plan,
    string? SubscriptionStatus,
    bool CancelAtPeriodEnd,
    DateTimeOffset? PeriodEndUtc,
    DateTimeOffset? LicenceExpiresUtc,
    DateTimeOffset? LicenceFetchedUtc,
    string? LicenceProblem,
    IReadOnlyList<string> Features);
