/*
 * Adapts the account service to the music side's Apple token interface. Sign-in state is read from
 * the account status. Each fetch first obtains an account access token, then passes it to the API
 * client to request a developer token and its expiry.
 */
using TorreNex.Host.Music;

namespace TorreNex.Host.Account;

/// <summary>Fetches Apple developer tokens from the torreNex account service on the player's behalf.</summary>
public sealed class TorreNexAppleTokenApi : IAppleTokenApi
{
	readonly AccountService _account;
	readonly TorreNexApiClient _api;

	public TorreNexAppleTokenApi(AccountService account, TorreNexApiClient api)
	{
		_account = account;
		_api = api;
	}

	public bool SignedIn
		=> _account.GetStatus().SignedIn;

	public async Task<(string Token, DateTimeOffset Expires)> FetchAsync(CancellationToken ct)
	{
		var response = await _api.GetAppleDeveloperTokenAsync(await _account.GetAccessTokenAsync(ct), ct);
		return (response.Token, response.ExpiresUtc);
	}
}
