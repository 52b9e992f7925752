using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TorreNex.Host.Account;

namespace TorreNex.Host.Music;

/// <summary>The Apple Music key, bound from the "Apple" section. A relative PrivateKeyPath is
/// resolved against the exe's folder at startup.</summary>
public sealed class AppleOptions
{
    public string? TeamId { get; set; }
    public string? KeyId { get; set; }
    /// <summary>The .p8 key file (PKCS#8 PEM) Apple issues with the key id.</summary>
    public string? PrivateKeyPath { get; set; }
}

/// <summary>No Apple Music developer token can be had; the message is shown to the user.</summary>
public sealed class AppleTokenUnavailableException(string message) : Exception(message);

/// <summary>
/// The Apple Music developer token every catalogue call is signed with. A jukebox with its own
/// key mints the token here; otherwise the torreNex account service mints it for the signed-in
/// account. Either way it is kept until a few minutes before it expires.
/// </summary>
public sealed class AppleTokenService
{
    /// <summary>How long a locally minted token lives.</summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

    /// <summary>A cached token with less than this left is replaced before it is handed out.</summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);

    private readonly AppleOptions _options;
    private readonly IAppleTokenApi _api;
    private readonly ILogger<AppleTokenService> _log;
    private readonly TimeProvider _clock;
    // One mint or fetch at a time; callers waiting behind it get the token it cached.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private (string Token, DateTimeOffset Expires)? _cached;

    public AppleTokenService(IOptions<AppleOptions> options, IAppleTokenApi api, ILogger<AppleTokenService> log,
        TimeProvider? clock = null)
    {
        _options = options.Value;
        _api = api;
        _log = log;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>A key of this jukebox's own is configured: team id, key id and a key file that exists.</summary>
    private bool HasKey => !string.IsNullOrWhiteSpace(_options.TeamId) && !string.IsNullOrWhiteSpace(_options.KeyId)
        && File.Exists(_options.PrivateKeyPath);

    /// <summary>A token can be had: from the key, or from the account service while signed in.</summary>
    public bool Available => HasKey || _api.SignedIn;

    public async Task<string> GetDeveloperTokenAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var now = _clock.GetUtcNow();
            // A token the account service gave is handed out only while still signed in.
            if (_cached is { } cached && cached.Expires - now > RenewBefore && Available) return cached.Token;
            _cached = HasKey ? Mint(now) : await FetchAsync(ct);
            return _cached.Value.Token;
        }
        finally { _gate.Release(); }
    }

    /// <summary>An ES256 JWT: header alg and kid, claims iss (team), iat and exp.</summary>
    private (string Token, DateTimeOffset Expires) Mint(DateTimeOffset now)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(_options.PrivateKeyPath!));
        var expires = now + Lifetime;
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid = _options.KeyId }));
        var claims = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            iss = _options.TeamId,
            iat = now.ToUnixTimeSeconds(),
            exp = expires.ToUnixTimeSeconds(),
        }));
        // ECDsa signs in the IEEE P1363 form (r then s) that JWS expects.
        var signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + claims), HashAlgorithmName.SHA256);
        return (header + "." + claims + "." + Base64Url.EncodeToString(signature), expires);
    }

    private async Task<(string Token, DateTimeOffset Expires)> FetchAsync(CancellationToken ct)
    {
        if (!_api.SignedIn)
            throw new AppleTokenUnavailableException("Sign in to torreNex (Settings → Account) to use Apple Music.");
        try
        {
            return await _api.FetchAsync(ct);
        }
        catch (Exception e) when (e is TorreNexApiException or HttpRequestException or SignedOutException
                                   || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            _log.LogWarning("Couldn't get an Apple Music token from torreNex: {Message}", e.Message);
            throw new AppleTokenUnavailableException("Couldn't get Apple Music access from torreNex. Check the internet connection and try again.");
        }
    }
}
