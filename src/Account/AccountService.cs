using System.Net;
using Microsoft.Extensions.Logging;

namespace TorreNex.Host.Account;

/// <summary>
/// TorreNex 2 account service.
/// </summary>
public sealed class AccountService : IEntitlements {
    private static readonly TimeSpan AccessRefreshMargin = TimeSpan.FromMinutes(2);

    private TorreNexApiClient _api;
    private AccountStore _store;
    private LicenceVerifier _verifier;
    private ILogger<AccountService> _log;
    /// <summary>Clock seam: token freshness and licence staleness are time-dependent.</summary>
    private readonly TimeProvider _time;
    /// <summary>Serialises access-token refresh so a burst of callers doesn't stampede the API.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>The signed-in account, or null when signed out.</summary>
    private StoredAccount? _account;
    /// <summary>Email between login request and code verification.</summary>
    private string? _pendingEmail;

    /// <summary>Takes its collaborators and loads any account saved by an earlier run.</summary>
    public AccountService(TorreNexApiClient api, AccountStore store, LicenceVerifier verifier,
                          ILogger<AccountService> log, TimeProvider? time = null) {
        _api = api; _store = store; _verifier = verifier; _log = log;
        _time = time ?? TimeProvider.System;
        _account = _store.Load();
    }

    /// <summary>Notified when sign-in, sign-out or entitlements change.</summary>
    public event Action? Changed;

    // --- Login ----------------------------------------------------------

    /// <summary>Requests an account login code for the email address. The code arrives out of band.</summary>
    public async Task SendCodeAsync(string email, CancellationToken ct, string? via = null) {
        email = email.Trim();
        await _api.SendLoginCodeAsync(email, ct, via);
        _pendingEmail = email;
        Changed?.Invoke();
    }

    /// <summary>Trades the out-of-band code for sign-in tokens, then fetches a licence bundle.</summary>
    public async Task VerifyCodeAsync(string code, CancellationToken ct) {
        var email = _pendingEmail ?? throw new InvalidOperationException("Request a code first.");
        var tokens = await _api.VerifyCodeAsync(email, code.Trim(), DeviceName, ct);

        // The new account is swapped in under the same gate as token refresh, so a refresh that is
        // already running can't overwrite the fresh sign-in halfway through.
        await _gate.WaitAsync(ct);
        try {
            _account = new StoredAccount {
                Email = tokens.Account?.Email ?? email,
                SessionId = tokens.SessionId,
                AccessToken = tokens.AccessToken,
                AccessExpiresUtc = tokens.AccessExpiresUtc,
                RefreshToken = tokens.RefreshToken,
                RefreshExpiresUtc = tokens.RefreshExpiresUtc,
            };
            _store.Save(_account);
            _pendingEmail = null;
        } finally { _gate.Release(); }

        // The licence is fetched only after the account is saved, because RefreshLicenceAsync
        // returns at once when there is no account.
        await RefreshLicenceAsync(ct);
        Changed?.Invoke();
    }

    /// <summary>Abandons login-in-progress so the account view stops asking for a code.</summary>
    public void CancelPendingSignIn() {
        _pendingEmail = null;
        Changed?.Invoke();
    }

    /// <summary>Signs out locally and (best-effort) tells the server to close the session.</summary>
    public async Task SignOutAsync(CancellationToken ct) {
        var account = _account;
        if (account is null) { return; }

        try {
            // The token is fetched inside the try, so a refresh that fails with SignedOutException
            // or a network error still ends in a local sign-out.
            await _api.LogoutAsync(await GetAccessTokenAsync(ct), ct);
        } catch (Exception ex) when (ex is TorreNexApiException or HttpRequestException or SignedOutException or OperationCanceledException) {
            // Offline, timed out, cancelled or already dead — either way we're signing out locally.
            _log.LogInformation(ex, "Server sign-out failed; clearing local session anyway.");
        }
        // The local session is always cleared, whether or not the server confirmed the logout.
        await ClearAsync();
    }

    // --- Licence --------------------------------------------------------

    /// <summary>
    /// Downloads and re-verifies a licence bundle. <b>Offline-friendly:</b> if the network is down the
    /// current (possibly still valid) licence is kept untouched.
    /// </summary>
    public async Task RefreshLicenceAsync(CancellationToken ct) {
        if (_account is null) { return; }
        try {
            var res = await _api.GetLicenceAsync(await GetAccessTokenAsync(ct), ct);
            // The claims are thrown away here; this only checks the bundle before storing it.
            // Stored claims are verified again on each read.
            var (_, problem) = _verifier.Verify(res.Licence);
            if (problem != LicenceProblem.None) {
                _log.LogWarning("API returned a licence that failed verification: {Problem}", problem);
                return;
            }

            // The licence is stored only after it passes verification, so a bad bundle from the
            // API never replaces a good one held while offline.
            await UpdateAsync(a => a with { Licence = res.Licence, LicenceFetchedUtc = _time.GetUtcNow() }, ct);
        } catch (SignedOutException) {
            // Dead session: the local account is already cleared; nothing left to do.
        } catch (Exception ex) when ((ex is HttpRequestException or TorreNexApiException) || (ex is TaskCanceledException && !ct.IsCancellationRequested)) {
            // Offline / transient failure: keep the jukebox usable on the grace window.
            _log.LogWarning(ex, "Licence refresh failed (offline?). Keeping the current licence until it expires.");
        }
        // Changed fires after a failed or rejected refresh too, so the UI can update status such
        // as cache age.
        Changed?.Invoke();
    }

    /// <inheritdoc/>
    public bool Has(ProFeature feature) {
        var claims = CurrentClaims();
        return claims is not null && claims.IsPro; // only Pro unlocks the gates today
    }

    /// <summary>Email, tier, licence window and cache age for the sign-in UI. Never includes tokens.</summary>
    public AccountStatus GetStatus() {
        var account = _account;
        var (claims, problem) = _verifier.Verify(account?.Licence);
        // Claims from a licence that failed verification are dropped, so the UI falls back to
        // "free" and "none".
        claims = problem == LicenceProblem.None ? claims : null;
        var pro = claims?.IsPro == true;
        return new AccountStatus(
            account is not null, account?.Email, _pendingEmail,
            pro ? "pro" : "free",
            claims?.Status ?? "none",
            claims?.CancelAtPeriodEnd == true,
            claims?.PeriodEndUtc, claims?.ExpiresUtc,
            account?.LicenceFetchedUtc,
            account is null || problem == LicenceProblem.None ? null : problem.ToString(),
            pro ? Enum.GetNames<ProFeature>() : []);
    }

    /// <summary>True when no licence was ever fetched or it's older than <paramref name="maxAge"/>.</summary>
    public bool LicenceIsStale(TimeSpan maxAge)
        => _account is { } account && (account.LicenceFetchedUtc is not { } fetched || _time.GetUtcNow() - fetched > maxAge);

    /// <summary>Starts a checkout session and returns the browser URL.</summary>
    public async Task<string> CreateCheckoutUrlAsync(string plan, CancellationToken ct) {
        // Any plan other than "yearly" is sent as "monthly".
        var res = await _api.CreateCheckoutAsync(await GetAccessTokenAsync(ct), plan == "yearly" ? "yearly" : "monthly", ct);
        return res.Url;
    }

    /// <summary>Loads user-visible plan options from the billing API.</summary>
    public async Task<IReadOnlyList<BillingPlan>> GetPlansAsync(CancellationToken ct) {
        return await _api.GetPlansAsync(await GetAccessTokenAsync(ct), ct);
    }

    /// <summary>Starts a billing-portal session and returns the browser URL.</summary>
    public async Task<string> CreatePortalUrlAsync(CancellationToken ct) {
        var res = await _api.CreatePortalAsync(await GetAccessTokenAsync(ct), ct);
        return res.Url;
    }

    // --- Tokens ---------------------------------------------------------

    /// <summary>
    /// A valid access token, refreshing it first if it's close to expiring. Throws
    /// <see cref="SignedOutException"/> when there is no account or the session has died.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken ct) {
        await _gate.WaitAsync(ct);
        try {
            var account = _account ?? throw new SignedOutException();
            // The access token is reused only while it has more than two minutes left. Example: 5
            // minutes left returns it as is, but 90 seconds left forces a refresh, so a request
            // doesn't expire in flight.
            if (account.AccessExpiresUtc - _time.GetUtcNow() > AccessRefreshMargin) { return account.AccessToken; }

            TokenResponse tokens;
            try {
                tokens = await _api.RefreshAsync(account.RefreshToken, ct);
            } catch (TorreNexApiException ex) when (ex.Status == HttpStatusCode.Unauthorized) {
                // The server revoked this device (signed out elsewhere) or the refresh token expired.
                _log.LogInformation("Session ended by the server; signing out locally.");
                // The stored file and the in-memory account are both cleared while the gate is
                // still held, so callers waiting on the gate see no account and throw
                // SignedOutException rather than retrying the dead refresh token.
                _store.Clear();
                _account = null;
                Changed?.Invoke();
                throw new SignedOutException();
            }

            // Every token field is replaced from the refresh response, and the result is saved
            // before it is returned, so the next refresh uses the newest refresh token.
            _account = account with {
                SessionId = tokens.SessionId,
                AccessToken = tokens.AccessToken,
                AccessExpiresUtc = tokens.AccessExpiresUtc,
                RefreshToken = tokens.RefreshToken,
                RefreshExpiresUtc = tokens.RefreshExpiresUtc,
            };
            _store.Save(_account);
            return _account.AccessToken;
        } finally { _gate.Release(); }
    }

    // --- Internals ------------------------------------------------------

    /// <summary>Parsed claims if the stored licence is still valid, null otherwise.</summary>
    private LicenceClaims? CurrentClaims() {
        var (claims, problem) = _verifier.Verify(_account?.Licence);
        return problem == LicenceProblem.None ? claims : null;
    }

    /// <summary>Applies a change under the gate and persists it.</summary>
    private async Task UpdateAsync(Func<StoredAccount, StoredAccount> change, CancellationToken ct) {
        await _gate.WaitAsync(ct);
        try {
            // If sign-out happened while the fetch was in flight, the change is dropped and not
            // saved, so a signed-out account isn't brought back.
            if (_account is null) { return; }
            _account = change(_account);
            _store.Save(_account);
        } finally { _gate.Release(); }
    }

    /// <summary>Locally signed out.</summary>
    private async Task ClearAsync() {
        // No cancellation token is passed, so a local sign-out can't be cancelled halfway.
        await _gate.WaitAsync();
        try {
            _store.Clear();
            _account = null;
        } finally { _gate.Release(); }
        // Changed is raised after the gate is released, so handlers that call back into the
        // service don't deadlock.
        Changed?.Invoke();
    }

    /// <summary>Human label for which device the session is attached to.</summary>
    private static string DeviceName => "torreNex on " + Environment.MachineName;
}
