using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorreNex.Host.Account;
using TorreNex.Host.Player;

namespace TorreNex.Host.Guest;

/// <summary>
/// The guest-power service: a token-gated view of the live queue that accepts requests
/// filed under each guest's id. Deliberately free of ASP.NET: the route file adapts
/// HTTP to it, so it is testable without a socket.
/// </summary>
public sealed class GuestService
{
    /// <summary>A phone gets this much room at the queue.</summary>
    public const int MaxPendingPerGuest = 3;
    /// <summary>Burst size of the shared request allowance.</summary>
    public const int RequestBurst = 3;
    /// <summary>
    /// Each request spends one unit of allowance and a unit refills over this span, so a guest who
    /// used all three waits up to three minutes to be back at the full burst.
    /// </summary>
    public static readonly TimeSpan RequestRefill = TimeSpan.FromSeconds(60);

    private static readonly string TokenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "torreNex2", "guest.json");
    private readonly PlayerService _player;
    private readonly IEntitlements _account;
    private readonly IConfiguration _config;
    private readonly TimeProvider _clock;

    // Guards loading, saving and rotating the token; HTTP requests arrive concurrently.
    private readonly Lock _gate = new();
    // Separate from _gate: the allowance check and the queue mutation are one atomic
    // spend, and holding the general gate across a PlayerService call would couple the
    // two locks for the whole of Add's work.
    private readonly Lock _requestGate = new();
    /// <summary>
    /// Keyed by guest ID; the stored allowance may be fractional and is only meaningful together
    /// with its timestamp.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (double Allowance, DateTimeOffset At)>
        _allowance = [];
    // Browse is paginated, so a phone loads only what it needs — which makes a low ceiling wrong
    // rather than merely strict.
    public const int MaxLookupsPerMinute = 30;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Queue<DateTimeOffset>> _lookups = [];

    public GuestService(PlayerService player, IEntitlements account, IConfiguration config,
                        TimeProvider? clock = null)
    {
        _player = player;
        _account = account;
        _config = config;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Defaults to 7575 when configuration has no Guest:Port.
    /// </summary>
    public int Port => _config.GetValue("Guest:Port", 7575);

    /// <summary>Guest power is a Pro feature.</summary>
    public bool Enabled => _account.Has(ProFeature.GuestApp);

    private string? _token;

    /// <summary>
    /// The current token. Persisted: a QR on a table must still open the right DJ after a restart.
    /// </summary>
    public string Token
    {
        get
        {
            using (_gate.EnterScope())
            {
                if (_token is not null) return _token;
                try
                {
                    _token = JsonSerializer.Deserialize<TokenFile>(File.ReadAllText(TokenPath))?.Token;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
                // A missing, unreadable or malformed file, or one with no token, yields a fresh
                // token that is written back.
                return _token ??= SaveNewToken();
            }
        }
    }

    /// <summary>Invalidate every existing guest link — a table flyer or printed queue becomes dead.</summary>
    public string Rotate()
    {
        using (_gate.EnterScope())
        {
            // A QR that no longer opens is dead, so it resets the allowance too.
            _allowance.Clear();
            _lookups.Clear();
            // The new token is saved before it is returned, so a restart keeps the rotated link
            // rather than the old one.
            return _token = SaveNewToken();
        }
    }

    /// <summary>Constant-time compare: a token is a capability, and `==` short-circuits on the first byte.</summary>
    public bool IsValid(string? token)
    {
        if (token is null) return false;
        // Both sides are encoded to bytes; a length difference still returns false.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(Token));
    }

    /// <summary>Every place the phone might be — a phone is rarely on the host's first adapter.</summary>
    public IReadOnlyList<string> JoinUrls() =>
        LanAddresses().Select(ip => $"http://{ip}:{Port}/guest?t={Uri.EscapeDataString(Token)}").ToList();

    /// <summary>
    /// File a track as this guest's request. Rejection is per guest, which is what keeps
    /// the room fair.
    /// </summary>
    public (RequestOutcome Outcome, TimeSpan? RetryIn) Request(string guestId, string source, string trackId) =>
        RequestCore(guestId, by => _player.Add(source, trackId, by, PlayerService.AddMode.End));

    public (RequestOutcome Outcome, TimeSpan? RetryIn) RequestExternal(
        string guestId, TorreNex.Host.Catalog.CatalogTrack track) =>
        RequestCore(guestId, by => _player.AddExternal(track, new PlayerArtist(0, track.Artist, "", track.ArtworkUrl), by,
            PlayerService.AddMode.End));

    /// <summary>Say why this guest may not request now, or null if it may.</summary>
    public (RequestOutcome Outcome, TimeSpan? RetryIn)? Blocked(string guestId)
    {
        if (!Enabled) return (RequestOutcome.Disabled, null);
        // Pending count is looked up under the same "guest:" prefix that RequestCore files
        // requests with; the two must stay in step.
        if (_player.PendingFrom("guest:" + guestId) >= MaxPendingPerGuest) return (RequestOutcome.TooMany, null);
        var available = Available(guestId, _clock.GetUtcNow());
        // Retry time is the missing fraction of one unit: with 0.25 available the guest waits 0.75
        // of a refill, 45 seconds.
        if (available < 1) return (RequestOutcome.TooSoon, (1 - available) * RequestRefill);
        return null;
    }

    private double Available(string guestId, DateTimeOffset now)
    {
        // A guest never seen before starts with the full burst.
        if (!_allowance.TryGetValue(guestId, out var state)) return RequestBurst;
        // Refill is continuous and capped at the burst, so time idle beyond three refills earns
        // nothing extra.
        return Math.Min(RequestBurst, state.Allowance + (now - state.At) / RequestRefill);
    }

    private (RequestOutcome Outcome, TimeSpan? RetryIn) RequestCore(
        string guestId, Func<string, PlayerService.AddResult> add)
    {
        // Check and spend share one lock so two concurrent requests from one guest cannot both
        // pass the same allowance check.
        using var _ = _requestGate.EnterScope();
        if (Blocked(guestId) is { } blocked) return blocked;

        var result = add("guest:" + guestId);
        if (result == PlayerService.AddResult.NotFound) return (RequestOutcome.NotFound, null);
        var now = _clock.GetUtcNow();
        // Spend after the add succeeds, so a NotFound costs the guest nothing; the refill is
        // folded in first, e.g. 1.5 available becomes 0.5 stamped now.
        _allowance[guestId] = (Available(guestId, now) - 1, now);
        return (result == PlayerService.AddResult.Started ? RequestOutcome.Started : RequestOutcome.Queued, null);
    }

    /// <summary>One more browse lookup against the guest's minute allowance.</summary>
    public bool AllowLookup(string guestId)
    {
        var now = _clock.GetUtcNow();
        var stamps = _lookups.GetOrAdd(guestId, _ => []);
        // The per-guest queue is not thread-safe, so it is locked on its own rather than under
        // _gate.
        lock (stamps)
        {
            while (stamps.Count > 0 && now - stamps.Peek() > TimeSpan.FromMinutes(1)) stamps.Dequeue();
            if (stamps.Count >= MaxLookupsPerMinute) return false;
            stamps.Enqueue(now);
            return true;
        }
    }

    private static string SaveNewToken()
    {
        // Twelve random bytes give sixteen Base64 characters with no padding, so the trim leaves
        // them unchanged.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_'); // URL-safe: it rides in a query string
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
        File.WriteAllText(TokenPath, JsonSerializer.Serialize(new TokenFile(token)));
        return token;
    }

    internal static IEnumerable<string> LanAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => (Props: n.GetIPProperties(), n))
            .OrderByDescending(x => x.Props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .SelectMany(x => x.Props.UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                     && !a.Address.ToString().StartsWith("169.254.")) // link-local: useless to a phone, and sorts first
            .Select(a => a.Address.ToString())
            .Distinct();

    public enum RequestOutcome { Queued, Started, TooSoon, TooMany, NotFound, Disabled }

    private sealed record TokenFile(string Token);
}
