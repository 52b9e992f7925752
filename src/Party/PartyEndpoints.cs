using TorreNex.Host.Panel;

namespace TorreNex.Host.Party;

/// <summary>
/// Party Mode: a flag that locks changes out for guests. Three parts: the middleware that
/// refuses a change while it's on (except to whoever has the PIN — their same-PC pass header
/// is the test), the endpoints, and the remote's own sub-app.
/// </summary>
public static class PartyEndpoints
{
    /// <summary>The toast a refused guest sees on a phone — and the one the TV message falls back to.</summary>
    private const string Refused =
        "Party Mode is on: changes can't be made here. Turn it off in Settings (PIN) or from the Admin Remote.";

    /// <summary>The header the pass rides in.</summary>
    public const string PassHeader = "X-Party-Pass";

    /// <summary>The changes a guest can't make — everything else Party Mode lets through.</summary>
    private static readonly (string Method, string Path)[] Locked =
    [
        ("POST", "/api/library/add"), ("PUT", "/api/library/artists/*"),
        ("DELETE", "/api/library/artists/*"), ("PUT", "/api/library/tracks"),
        ("POST", "/api/library/tracks/delete"), ("POST", "/api/library/repair"),
        ("POST", "/api/library/covers"),
        ("POST", "/api/playlists/*"), ("DELETE", "/api/playlists/*"),
        ("POST", "/api/player/clear"), ("POST", "/api/player/autoplay"),
        ("POST", "/api/player/play-queued"), ("POST", "/api/player/next"),
        ("POST", "/api/settings/spotify-client"), ("DELETE", "/api/spotify/token"),
        ("POST", "/api/sonos/settings"), ("POST", "/api/spiral/settings"), ("POST", "/api/voice"),
        ("PUT", "/api/appearance"), ("DELETE", "/api/appearance"), ("PUT", "/api/app/settings"),
        ("POST", "/api/app/updates/apply"), ("POST", "/api/app/firewall/allow"),
        ("POST", "/api/app/quit"), ("POST", "/api/tv/display"), ("POST", "/api/kiosk/close"),
        ("POST", "/api/guest/admin/rotate"), ("POST", "/api/remote/admin/*"),
        ("DELETE", "/api/remote/admin/*"),
        ("POST", "/api/account/logout"), ("POST", "/api/account/checkout"),
        ("POST", "/api/account/portal"), ("POST", "/api/party/pin")
    ];

    /// <summary>The test, whole and pure: is this request a change a guest can't make right now?</summary>
    internal static bool IsLocked(string method, string path)
    {
        // Trimming first lets "/api/library/tracks/" match the exact entry "/api/library/tracks"
        // just as the bare path does.
        path = path.TrimEnd('/');
        foreach (var (m, p) in Locked)
            if (string.Equals(m, method, StringComparison.OrdinalIgnoreCase)
                && (p.EndsWith("/*")
                    ? path.StartsWith(p[..^1], StringComparison.OrdinalIgnoreCase)
                    : string.Equals(path, p, StringComparison.OrdinalIgnoreCase)))
                return true;
        // Anything not listed passes through, including every GET.
        return false;
    }

    /// <summary>Whether this request carries a live pass.</summary>
    private static bool HasLivePass(HttpContext http, PartyModeService party)
        => party.PassValid(http.Request.Headers[PassHeader]);

    /// <summary>
    /// The guard itself: a locked change while Party Mode is on, without a live pass, is
    /// refused with a 403 and a JSON body.
    /// </summary>
    public static void UsePartyModeGuard(this WebApplication app)
        => app.Use(async (http, next) =>
        {
            var party = http.RequestServices.GetRequiredService<PartyModeService>();
            // The cheap path test runs first, so the lock on the service and the pass lookup are
            // only reached for listed changes while Party Mode is on. PassValid also renews the
            // pass, so a pass is only renewed by a request that needed it.
            if (IsLocked(http.Request.Method, http.Request.Path.Value ?? "")
                && party.On && !HasLivePass(http, party))
            {
                http.Response.StatusCode = StatusCodes.Status403Forbidden;
                // The body carries kind "party" so a client can tell this refusal apart from the
                // PIN errors that Reply sends.
                await http.Response.WriteAsJsonAsync(new { error = Refused, kind = "party" });
                return;
            }
            // Requests that are not refused go on down the pipeline untouched.
            await next();
        });

    /// <summary>
    /// The local surface (the device screen + the PC): state, the on/off endpoints with their
    /// auth rules, and the pass's own life.
    /// </summary>
    public static void MapPartyEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/party").LocalOrScreen();

        // hasPin tells the page whether turning on must ask for a new PIN first.
        group.MapGet("/", (PartyModeService party) => new { on = party.On, hasPin = party.HasPin });

        // Turning on never asks for the current PIN; the body's Pin is only used when no PIN is
        // set yet.
        group.MapPost("/on", (PinRequest r, PartyModeService party) => Reply(party.TurnOn(r.Pin), party));

        // Off: the PC holding a live pass, or the PIN.
        group.MapPost("/off", (PinRequest r, HttpRequest req, PartyModeService party) =>
        {
            // A live pass turns Party Mode off without the PIN. Turning off clears every pass,
            // including this one.
            if (party.PassValid(req.Headers[PassHeader]))
            {
                party.SetFromAdmin(false);
                return Reply(PartyModeService.Outcome.Done, party);
            }
            return Reply(party.TurnOff(r.Pin), party);
        });

        // The PC proves the PIN once and gets a pass: every guard test after this rides the pass.
        group.MapPost("/pass", (PinRequest r, PartyModeService party) =>
        {
            // While Party Mode is off this succeeds with a null pass, so the reply is 200 with
            // pass null.
            var (outcome, pass) = party.IssuePass(r.Pin);
            return outcome != PartyModeService.Outcome.Done ? Reply(outcome, party) : Results.Ok(new { pass });
        });

        // The pass dies with its PC (the page unloads); it travels in the pass header.
        group.MapDelete("/pass", (HttpRequest req, PartyModeService party) =>
        {
            // A missing or unknown pass is a no-op, and the reply is 204 either way.
            party.EndPass(req.Headers[PassHeader]);
            return Results.NoContent();
        });

        // Change the PIN, proving the old one when there is one.
        group.MapPost("/pin", (ChangePinRequest r, PartyModeService party)
            => Reply(party.ChangePin(r.CurrentPin, r.NewPin), party));
    }

    /// <summary>The remote's own Party Mode flag, behind the remote group's device-token or screen auth.</summary>
    internal static void MapAdminParty(this RouteGroupBuilder remote)
    {
        remote.MapGet("/party", (PartyModeService party) => new { on = party.On });

        // The host's own PIN-less flip.
        remote.MapPost("/party", (AdminRequest r, PartyModeService party) =>
        {
            // No PIN and no lockout here: this group's own auth is the only gate.
            party.SetFromAdmin(r.On);
            return Results.Ok(new { on = party.On });
        });
    }

    /// <summary>The answer for each outcome; a success carries the flag and whether a PIN is set.</summary>
    private static IResult Reply(PartyModeService.Outcome outcome, PartyModeService party) => outcome switch
    {
        PartyModeService.Outcome.Done => Results.Ok(new { on = party.On, hasPin = party.HasPin }),
        PartyModeService.Outcome.NeedsPin => Results.BadRequest(new
        {
            error = "Choose a PIN (4 to 8 digits) first: it's what turns Party Mode off again.",
            kind = "needs-pin"
        }),
        PartyModeService.Outcome.BadPin => Results.BadRequest(new { error = "The PIN must be 4 to 8 digits." }),
        PartyModeService.Outcome.LockedOut => Results.Json(new
        {
            error = "Too many wrong PINs. Try again in a minute."
        }, statusCode: StatusCodes.Status429TooManyRequests),
        _ => Results.Json(new { error = "That PIN isn't right." }, statusCode: StatusCodes.Status403Forbidden)
    };

    public sealed record PinRequest(string? Pin);
    public sealed record ChangePinRequest(string? CurrentPin, string? NewPin);
    public sealed record AdminRequest(bool On);
}

/// <summary>
/// Party Mode: a flag in <c>app_state</c>, lost with the install that held it. It stops nobody
/// who can reach the TV — asking is what it does; the middleware is the teeth.
/// </summary>
public sealed class PartyModeService
{
    /// <summary>
    /// This is the app_state key the JSON record is stored under. Changing it makes existing
    /// installs start off with no PIN.
    /// </summary>
    private const string Key = "party-mode";

    private sealed record Saved(bool On, string? PinHash, string? Salt);

    public enum Outcome
    {
        Done = 0,
        NeedsPin = 1,
        WrongPin = 2,
        LockedOut = 3,
        BadPin = 4
    }

    private readonly TorreNex.Host.Catalog.CatalogStore _store;
    private readonly TorreNex.Host.Player.PlayerService _player;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _passes = new();

    private Saved _saved;
    private int _wrongTries;
    private DateTimeOffset _lockedUntil;

    /// <summary>Wrong PINs in a row before a minute's lockout.</summary>
    private const int MaxTries = 5;

    private static readonly TimeSpan LockFor = TimeSpan.FromMinutes(1);

    /// <summary>How long a pass lives after its last use; EndPass ends it for good.</summary>
    private static readonly TimeSpan PassLifetime = TimeSpan.FromMinutes(5);

    public PartyModeService(TorreNex.Host.Catalog.CatalogStore store, TorreNex.Host.Player.PlayerService player,
        TimeProvider? clock = null)
    {
        _store = store;
        _player = player;
        _clock = clock ?? TimeProvider.System;
        // A missing or unreadable record starts Party Mode off with no PIN.
        _saved = Read() ?? new Saved(false, null, null);
        // The player starts out with the saved flag.
        _player.SetPartyMode(_saved.On);
    }

    /// <summary>On right now.</summary>
    public bool On { get { lock (_gate) return _saved.On; } }

    /// <summary>Whether turning off wants the PIN.</summary>
    public bool HasPin { get { lock (_gate) return _saved.PinHash is not null; } }

    /// <summary>Four to eight digits — what the dialog's keypad takes.</summary>
    public static bool ValidPin(string? pin)
        => pin is { Length: >= 4 and <= 8 } && pin.All(char.IsAsciiDigit);

    /// <summary>On. The first time there's no PIN to give, this also sets the one that turns it off.</summary>
    public Outcome TurnOn(string? newPin)
    {
        lock (_gate)
        {
            if (_saved.PinHash is null)
            {
                if (!ValidPin(newPin)) return Outcome.NeedsPin;
                // A fresh 16-byte salt goes with every new PIN; stored as base64, it is 24
                // characters.
                var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
                _saved = _saved with { PinHash = Hash(newPin!, salt), Salt = Convert.ToBase64String(salt) };
            }
            // SetLocked saves, so a first-time PIN is persisted together with the flag.
            SetLocked(true);
            return Outcome.Done;
        }
    }

    /// <summary>Off — proving the PIN first, when there is one.</summary>
    public Outcome TurnOff(string? pin)
    {
        lock (_gate)
        {
            // Turning off while already off succeeds without checking the PIN, so it cannot count
            // as a wrong try.
            if (!_saved.On) return Outcome.Done;
            var check = CheckPinLocked(pin);
            if (check != Outcome.Done) return check;
            SetLocked(false);
            return Outcome.Done;
        }
    }

    /// <summary>
    /// Prove the PIN this once and hand back the pass the PC rides instead from here, so the
    /// live PIN never has to be kept by the page. No pass needed while off.
    /// </summary>
    public (Outcome Outcome, string? Pass) IssuePass(string? pin)
    {
        lock (_gate)
        {
            if (!_saved.On) return (Outcome.Done, null);
            var check = CheckPinLocked(pin);
            if (check != Outcome.Done) return (check, null);
            // The dead passes go with each new one: a PC reloads and its old one would linger to the end.
            var now = _clock.GetUtcNow();
            // The list is built before removing because the dictionary can't be changed while it
            // is being enumerated.
            foreach (var expired in _passes.Where(p => p.Value <= now).Select(p => p.Key).ToList())
                _passes.Remove(expired);
            // A pass is 16 random bytes as hex, 32 characters.
            var pass = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            _passes[pass] = now + PassLifetime;
            return (Outcome.Done, pass);
        }
    }

    /// <summary>Whether that pass is standing, and renews it for another window.</summary>
    public bool PassValid(string? pass)
    {
        // A null or empty header never matches, and the lock is not taken.
        if (string.IsNullOrEmpty(pass)) return false;
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            // A pass is dead at its expiry instant itself. Expired entries stay in the dictionary
            // until the next IssuePass sweeps them.
            if (!_passes.TryGetValue(pass, out var expires) || now >= expires) return false;
            // The window slides: a pass used every few minutes never expires. For example, a use
            // at 10:04 moves the end from 10:05 to 10:09.
            _passes[pass] = now + PassLifetime;
            return true;
        }
    }

    /// <summary>The pass's natural death, when its page unloads.</summary>
    public void EndPass(string? pass)
    {
        if (pass is null) return;
        lock (_gate) _passes.Remove(pass);
    }

    /// <summary>
    /// The PIN-less flip, for callers already authorized elsewhere (the remote's admin surface
    /// and a PC holding a pass).
    /// </summary>
    public void SetFromAdmin(bool on)
    {
        lock (_gate) SetLocked(on);
    }

    /// <summary>Change the PIN, proving the old one when there is one. Stays on/off as it is.</summary>
    public Outcome ChangePin(string? currentPin, string? newPin)
    {
        lock (_gate)
        {
            // The new PIN is checked before the old one, so a malformed new PIN never uses up a
            // try.
            if (!ValidPin(newPin)) return Outcome.BadPin;
            if (_saved.PinHash is not null)
            {
                var check = CheckPinLocked(currentPin);
                if (check != Outcome.Done) return check;
            }
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            _saved = _saved with { PinHash = Hash(newPin!, salt), Salt = Convert.ToBase64String(salt) };
            // The on/off flag is carried over untouched by the record copy.
            Save();
            return Outcome.Done;
        }
    }

    /// <summary>
    /// Callers must hold _gate. The lockout is checked before the PIN, so during a lockout even the
    /// right PIN gets LockedOut.
    /// </summary>
    private Outcome CheckPinLocked(string? pin)
    {
        var now = _clock.GetUtcNow();
        if (now < _lockedUntil) return Outcome.LockedOut;
        // With no PIN set, any input passes and nothing is counted.
        if (_saved.PinHash is null || _saved.Salt is null) return Outcome.Done; // no PIN set: open
        // Both sides decode to the 32 PBKDF2 bytes, so the fixed-time comparison always compares
        // equal lengths.
        var ok = pin is not null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Convert.FromBase64String(Hash(pin, Convert.FromBase64String(_saved.Salt))),
            Convert.FromBase64String(_saved.PinHash));
        // A right PIN wipes the count, so only wrong PINs in a row lead to a lockout.
        if (ok) { _wrongTries = 0; return Outcome.Done; }
        // The fifth wrong PIN itself answers LockedOut and resets the count, so after the minute
        // another five tries are allowed.
        if (++_wrongTries >= MaxTries) { _wrongTries = 0; _lockedUntil = now + LockFor; return Outcome.LockedOut; }
        return Outcome.WrongPin;
    }

    /// <summary>
    /// Callers must hold _gate. The order is passes, then the saved state, then the player.
    /// </summary>
    private void SetLocked(bool on)
    {
        // Turning off ends every pass at once.
        if (!on) _passes.Clear();
        // The record is replaced with a copy, so the PIN hash and salt are kept as they are.
        _saved = _saved with { On = on };
        Save();
        _player.SetPartyMode(on);
    }

    /// <summary>
    /// This is PBKDF2 with SHA-256, 100,000 rounds and 32 bytes, stored as 44 base64 characters.
    /// Changing any parameter makes stored PINs stop matching.
    /// </summary>
    private static string Hash(string pin, byte[] salt)
        => Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, 100_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32));

    private Saved? Read()
    {
        // Only JSON errors are caught. Errors from the store itself reach the constructor.
        try { var raw = _store.GetState(Key); return raw is null ? null : System.Text.Json.JsonSerializer.Deserialize<Saved>(raw); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private void Save() => _store.SetState(Key, System.Text.Json.JsonSerializer.Serialize(_saved));
}
