using Microsoft.Extensions.Hosting;

namespace TorreNex.Host.Account;

/// <summary>
/// Keeps the licence current: checks hourly and refreshes it once it is a day old.
/// </summary>
public sealed class LicenceRefreshWorker : BackgroundService
{
	static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(24);
	static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);
	readonly AccountService _account;

	public LicenceRefreshWorker(AccountService account) => _account = account;

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// The loop body runs once before the first wait, so a stale licence is refreshed at
		// startup rather than an hour later.
		using var timer = new PeriodicTimer(CheckEvery);
		try
		{
			do
			{
				// With hourly checks and a one-day threshold, a licence is refreshed between 24
				// and 25 hours after it was fetched.
				if (_account.LicenceIsStale(RefreshEvery))
					await _account.RefreshLicenceAsync(stoppingToken);
			} while (await timer.WaitForNextTickAsync(stoppingToken));
		}
		catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
	}
}
