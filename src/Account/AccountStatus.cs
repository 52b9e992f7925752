namespace TorreNex.Host.Account;

/// <summary>What the Settings account section needs, in one shape: who's signed in, their plan,
/// and what their licence permits.</summary>
public sealed record AccountStatus(
    bool SignedIn,
    string? Email,
    /// <summary>The address a sign-in code was sent to, while that code awaits verification.</summary>
    string? PendingEmail,
    string? Plan,
    string? SubscriptionStatus,
    bool CancelAtPeriodEnd,
    DateTimeOffset? PeriodEndUtc,
    DateTimeOffset? LicenceExpiresUtc,
    DateTimeOffset? LicenceFetchedUtc,
    string? LicenceProblem,
    IReadOnlyList<string> Features);
