namespace TorreNex.Host.Music;

/// <summary>An account service that mints Apple developer tokens.</summary>
public interface IAppleTokenApi
{
	/// <summary>True when signed in; a token request without an account fails.</summary>
	bool SignedIn { get; }
	/// <summary>
	/// The expiry tells the caller when to fetch again; callers should check SignedIn first.
	/// </summary>
	Task<(string Token, DateTimeOffset Expires)> FetchAsync(CancellationToken ct);
}
