/*
 * Holds the host's Spotify access and refresh tokens and hands out an access token that is still
 * usable. The tokens live in memory and in a per-user DPAPI-encrypted file; Save and Disconnect
 * update both, and Current loads the file lazily once. All token state is guarded by _gate.
 * GetAccessTokenAsync returns the cached token while more than MinRemaining is left. Otherwise it
 * serialises refreshes through _refresh, posts a refresh_token grant to Spotify and stores the
 * result with Save. An optional account check can block tokens entirely.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using TorreNex.Host.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TorreNex.Host.Music;

/// <summary>
/// Spotify login for hosts. The tokens the signed-in page gets back from Spotify
/// land here; the music feed reads <see cref="GetAccessTokenAsync"/>, which
/// silently refreshes one that's about to expire via the stored refresh token.
/// The tokens are held encrypted at rest (Windows DPAPI, per-user) under
/// LocalAppData, so they don't sit in plain text on disk.
/// </summary>
public sealed class SpotifyAuth
{
    private HostSettings _settings;

    private IOptions<ServiceClientOptions> _clients;

    private HttpClient _http;

    private ILogger<SpotifyAuth> _log;

    /// <summary>
    /// When null there is no account gating, so AccountRequired stays false.
    /// </summary>
    private Func<bool> _accountSignedIn;

    private readonly string _path;

    private readonly TimeProvider _clock;

    private readonly SemaphoreSlim _refresh;

    private readonly Lock _gate;

    /// <summary>
    /// Mixed into both Protect and Unprotect, so the same bytes must be used to read a file written
    /// earlier; otherwise Current treats the file as unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "torreNex2.spotify.v1"u8.ToArray();

    /// <summary>
    /// A token with two minutes or less left goes through the refresh path instead of being
    /// returned as is.
    /// </summary>
    private static readonly TimeSpan MinRemaining = TimeSpan.FromMinutes(2.0);

    private Tokens _tokens;

    /// <summary>
    /// Separates "file not read yet" from "read, and no tokens". Save and Disconnect set it so that
    /// Current never reloads the file over newer in-memory state.
    /// </summary>
    private bool _loaded;

    /// <summary>True when account-only mode is on and no account is signed in —
    /// <see cref="GetAccessTokenAsync"/> and the token endpoint then refuse.</summary>
    public bool AccountRequired
    {
        get
        {
            return _accountSignedIn != null && !_accountSignedIn();
        }
    }

    public static string DefaultPath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "torreNex2", "spotify.bin");

    public bool Connected => Current() != null;

    public SpotifyAuth(HostSettings settings, IOptions<ServiceClientOptions> clients, HttpClient http, ILogger<SpotifyAuth> log, string path = null, TimeProvider clock = null, Func<bool> accountSignedIn = null)
    {
        _settings = settings;
        _clients = clients;
        _http = http;
        _log = log;
        _accountSignedIn = accountSignedIn;
        _path = path ?? DefaultPath;
        _clock = clock ?? TimeProvider.System;
        _refresh = new SemaphoreSlim(1, 1);
        _gate = new Lock();
    }

    public void Save(string access, string refresh, int expiresInSeconds)
    {
        // Lifetimes are clamped to 60–86400 seconds, so 3600 gives now + 1 h, while 0 or a
        // negative value gives now + 60 s.
        Tokens tokens = new Tokens(access, refresh, _clock.GetUtcNow().AddSeconds(System.Math.Clamp(expiresInSeconds, 60, 86400)));
        lock (_gate)
        {
            _tokens = tokens;
            _loaded = true;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
            byte[] bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens), Entropy, DataProtectionScope.CurrentUser);
            // Writing to a temp file and then moving it over the real path means an interrupted
            // write leaves the previous file whole rather than truncated.
            string tempPath = _path + ".tmp";
            System.IO.File.WriteAllBytes(tempPath, bytes);
            System.IO.File.Move(tempPath, _path, true);
        }
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            _tokens = null;
            // Marking it loaded keeps Current from reading a file that is about to be deleted.
            _loaded = true;
            if (System.IO.File.Exists(_path))
            {
                System.IO.File.Delete(_path);
            }
        }
    }

    /// <summary>A valid access token, refreshing near expiry; null when not signed
    /// in or the sign-in can't be used.</summary>
    public async System.Threading.Tasks.Task<(string Token, DateTimeOffset ExpiresAt)?> GetAccessTokenAsync(System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        if (AccountRequired)
        {
            return null;
        }
        Tokens t = Current();
        if (t == null)
        {
            return null;
        }
        // The fast path takes no semaphore.
        if (t.ExpiresAt - _clock.GetUtcNow() > MinRemaining)
        {
            return (t.Access, t.ExpiresAt);
        }
        // Only one refresh runs at a time. After waiting, the token is read again because a caller
        // that held the semaphore may already have refreshed it.
        await _refresh.WaitAsync(ct);
        try
        {
            Tokens latest = Current();
            if (latest == null)
            {
                return null;
            }
            if (latest.ExpiresAt - _clock.GetUtcNow() > MinRemaining)
            {
                return (latest.Access, latest.ExpiresAt);
            }
            if (latest.Refresh == null)
            {
                return null;
            }
            string clientId = ClientId();
            if (clientId == null)
            {
                return null;
            }
            using HttpResponseMessage res = await _http.PostAsync("https://accounts.spotify.com/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = latest.Refresh,
                ["client_id"] = clientId
            }), ct);
            // A 400 or 401 means Spotify rejected the refresh token, so the stored sign-in is
            // dropped and the user must sign in again.
            if (res.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                _log.LogWarning("Spotify refused the saved sign-in ({Status}); sign in again in Settings.", (int)res.StatusCode);
                Disconnect();
                return null;
            }
            if (!res.IsSuccessStatusCode)
            {
                _log.LogWarning("Spotify token refresh failed ({Status}).", (int)res.StatusCode);
                // On other HTTP failures, the old token is still returned while it has not
                // actually expired, for example when 90 seconds remain.
                return latest.ExpiresAt > _clock.GetUtcNow() ? (latest.Access, latest.ExpiresAt) : null;
            }
            RefreshResponse refreshResponse = await res.Content.ReadFromJsonAsync<RefreshResponse>(ct);
            if (refreshResponse?.AccessToken == null)
            {
                return null;
            }
            // Spotify may leave out a new refresh token, in which case the previous one is kept.
            Save(refreshResponse.AccessToken, refreshResponse.RefreshToken ?? latest.Refresh, refreshResponse.ExpiresIn);
            Tokens saved = Current();
            return saved == null ? null : (saved.Access, saved.ExpiresAt);
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "Couldn't reach Spotify to refresh the sign-in.");
            Tokens current = Current();
            // A network failure uses the same fallback as a non-success status: return the current
            // token only if it is not yet past expiry.
            return current != null && current.ExpiresAt > _clock.GetUtcNow() ? (current.Access, current.ExpiresAt) : null;
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so later callers
            // are not blocked.
            _refresh.Release();
        }
    }

    private string ClientId()
    {
        // A client id in the host settings takes precedence over the configured service client
        // options.
        return _settings.SpotifyClientId ?? _clients.Value.SpotifyClientId;
    }

    private Tokens Current()
    {
        lock (_gate)
        {
            if (_loaded)
            {
                return _tokens;
            }
            _loaded = true;
            try
            {
                if (System.IO.File.Exists(_path))
                {
                    // The file is decrypted first and then parsed as a Tokens record.
                    _tokens = JsonSerializer.Deserialize<Tokens>(ProtectedData.Unprotect(System.IO.File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser));
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is System.IO.IOException)
            {
                // A corrupt, undecryptable or unreadable file counts as signed out. Because
                // _loaded is already true, the file is not tried again until Save or Disconnect
                // changes it.
                _tokens = null;
            }
            return _tokens;
        }
    }

    public sealed record Tokens(string Access, string Refresh, DateTimeOffset ExpiresAt);

    private sealed record RefreshResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("access_token")]
        string AccessToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        string RefreshToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        int ExpiresIn);
}
