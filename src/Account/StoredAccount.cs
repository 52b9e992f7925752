namespace TorreNex.Host.Account;

/// <summary>Everything we persist between runs (encrypted at rest). Never contains the password.</summary>
public sealed record StoredAccount {
    /// <summary>Login email — shown in the player UI, never sent anywhere by this host.</summary>
    public required string Email { get; init; }
    /// <summary>Server-side session id, for sign-out reconciliation.</summary>
    public long SessionId { get; init; }
    /// <summary>Short-lived API bearer token.</summary>
    public required string AccessToken { get; init; }
    /// <summary>Access token expiry — used to decide when to refresh.</summary>
    public DateTimeOffset AccessExpiresUtc { get; init; }
    /// <summary>Long-lived refresh token. Single-use: always store the one returned by the latest call.</summary>
    public required string RefreshToken { get; init; }
    /// <summary>Refresh token expiry.</summary>
    public DateTimeOffset RefreshExpiresUtc { get; init; }
    /// <summary>Last signed licence claims bundle (base64url JSON + "." + base64url signature), or null.</summary>
    public string? Licence { get; init; }
    /// <summary>When <see cref="Licence"/> was last fetched — drives the offline grace window.</summary>
    public DateTimeOffset? LicenceFetchedUtc { get; init; }
}
