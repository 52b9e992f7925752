// Stand-in for the torreNex account service (routes under api/cv2/): sign-in by a code "sent" to an
// outbox it serves at GET /outbox?email=, access and refresh tokens per session, the licence (always
// refused: nothing here issues one, so Pro stays locked), billing pages that take no payment, and
// Apple developer-token minting. Errors are { "message": ... }. The accounts it knows and the sessions
// outlive a run, in <user's data folder>/torreNex-stand-ins/accounts.json; codes, outbox and pages don't.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorreNex.StandIns;

/// <summary>One signed-in device. Its tokens change on refresh; its id doesn't.</summary>
public sealed class Session
{
    public required long Id { get; init; }
    public required string Email { get; init; }
    public required string Device { get; init; }
    public string Access { get; set; } = "";
    public DateTimeOffset AccessExpires { get; set; }
    public string Refresh { get; set; } = "";
    public DateTimeOffset RefreshExpires { get; set; }
}

/// <summary>The account service's state: codes sent, accounts seen, live sessions and billing pages.</summary>
public sealed class Accounts
{
    private static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RefreshLife = TimeSpan.FromDays(30);

    private readonly Lock _gate = new();
    private readonly List<Mail> _outbox = [];
    private readonly Dictionary<string, string> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Session> _sessions = [];
    private readonly Dictionary<string, Page> _pages = [];
    private readonly ILogger<Accounts> _log;
    private readonly string _file = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "torreNex-stand-ins", "accounts.json");
    private long _lastSession;

    public sealed record Mail(string To, string Via, string Code, DateTimeOffset SentUtc);
    public sealed record Page(string Email, string Kind, string? Plan);
    private sealed record Saved(List<string> Known, List<Session> Sessions);

    public Accounts(ILogger<Accounts> log)
    {
        _log = log;
        if (!File.Exists(_file)) return;
        var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file))!;
        _known.UnionWith(saved.Known);
        _sessions.AddRange(saved.Sessions.Where(s => s.RefreshExpires > DateTimeOffset.UtcNow));
        _lastSession = saved.Sessions.Select(s => s.Id).DefaultIfEmpty().Max();
    }

    /// <summary>Writes the accounts and sessions; called under the lock after each change.</summary>
    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(new Saved([.. _known], _sessions)));
    }

    /// <summary>Makes a 6-digit code, the only live one for that email, and "sends" it.</summary>
    public void SendCode(string email, string via)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        lock (_gate)
        {
            _codes[email] = code;
            _outbox.Add(new Mail(email, via, code, DateTimeOffset.UtcNow));
        }
        _log.LogInformation("Login code for {Email} (by {Via}): {Code}", email, via, code);
    }

    public IReadOnlyList<Mail> Outbox(string? email)
    {
        lock (_gate) return _outbox.Where(m => email is null || m.To.Equals(email, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The code last sent to the email opens a new session, once; anything else is null.</summary>
    public object? Verify(string email, string code, string? device)
    {
        lock (_gate)
        {
            if (code.Length == 0 || !_codes.TryGetValue(email, out var sent) || sent != code) return null;
            _codes.Remove(email);
            var session = new Session { Id = ++_lastSession, Email = email, Device = device is { Length: > 0 } ? device : "a device" };
            _sessions.Add(Renew(session));
            var tokens = Tokens(session, isNew: _known.Add(email));
            Save();
            return tokens;
        }
    }

    /// <summary>A live refresh token renews both tokens; the old ones die.</summary>
    public object? Refresh(string refresh)
    {
        lock (_gate)
        {
            if (_sessions.FirstOrDefault(s => s.Refresh == refresh && s.RefreshExpires > DateTimeOffset.UtcNow) is not { } session)
                return null;
            var tokens = Tokens(Renew(session), isNew: false);
            Save();
            return tokens;
        }
    }

    public void End(Session session)
    {
        lock (_gate)
        {
            _sessions.Remove(session);
            Save();
        }
    }

    /// <summary>The session whose live access token the request carries as its bearer, if any.</summary>
    public Session? Caller(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header[7..].Trim();
        lock (_gate) return _sessions.FirstOrDefault(s => s.Access == token && s.AccessExpires > DateTimeOffset.UtcNow);
    }

    public string AddPage(Session session, string kind, string? plan)
    {
        var id = NewToken(12);
        lock (_gate) _pages[id] = new Page(session.Email, kind, plan);
        return id;
    }

    public Page? FindPage(string id)
    {
        lock (_gate) return _pages.GetValueOrDefault(id);
    }

    public static string NewToken(int bytes = 32) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

    private static Session Renew(Session s)
    {
        var now = DateTimeOffset.UtcNow;
        (s.Access, s.AccessExpires) = (NewToken(), now + AccessLife);
        (s.Refresh, s.RefreshExpires) = (NewToken(), now + RefreshLife);
        return s;
    }

    /// <summary>The TokenResponse shape: tokens, their expiries, the session and the account.</summary>
    private static object Tokens(Session s, bool isNew) => new
    {
        accessToken = s.Access,
        accessExpiresUtc = s.AccessExpires,
        refreshToken = s.Refresh,
        refreshExpiresUtc = s.RefreshExpires,
        sessionId = s.Id,
        account = new { email = s.Email, name = s.Email.Split('@')[0], isNew },
    };
}

/// <summary>Maps the account service's routes, plus the outbox and billing pages it serves itself.</summary>
public static class AccountEndpoints
{
    private static readonly object[] Plans =
    [
        new { plan = "monthly", amount = 499, currency = "eur", interval = "month", intervalCount = 1 },
        new { plan = "yearly", amount = 4900, currency = "eur", interval = "year", intervalCount = 1 },
    ];

    public sealed record LoginRequest(string? Email, string? Via);
    public sealed record VerifyRequest(string? Email, string? Code, string? DeviceName);
    public sealed record RefreshRequest(string? RefreshToken);
    public sealed record CheckoutRequest(string? Plan);

    public static RouteGroupBuilder MapAccountStandIn(this WebApplication app)
    {
        var accounts = app.Services.GetRequiredService<Accounts>();
        var voice = app.Services.GetRequiredService<VoiceRelay>();
        var root = app.MapGroup("");

        root.MapGet("/outbox", (string? email) => accounts.Outbox(email));
        root.MapGet("/pay/{id}", (string id) => accounts.FindPage(id) is { } page
            ? Results.Content(PageHtml(page), "text/html")
            : Results.NotFound("No such page."));

        var api = root.MapGroup("/api/cv2");
        api.MapPost("/auth/login", (LoginRequest? r) =>
        {
            if (r?.Email?.Trim() is not { Length: > 0 } email) return Error("Enter your email address.", 400);
            if (!email.Contains('@')) return Error("That isn't an email address. Check it and try again.", 400);
            accounts.SendCode(email, r.Via == "sms" ? "sms" : "email");
            return Results.NoContent();
        });
        api.MapPost("/auth/verify", (VerifyRequest? r) =>
            accounts.Verify(r?.Email?.Trim() ?? "", r?.Code?.Trim() ?? "", r?.DeviceName) is { } tokens
                ? Results.Ok(tokens)
                : Error("That code isn't right. Use the latest code sent to this email.", 401));
        api.MapPost("/auth/refresh", (RefreshRequest? r) =>
            accounts.Refresh(r?.RefreshToken ?? "") is { } tokens
                ? Results.Ok(tokens)
                : Error("This sign-in has ended. Sign in again.", 401));

        // Everything below needs a live access token as its bearer.
        var signedIn = api.MapGroup("").AddEndpointFilter(async (c, next) =>
            accounts.Caller(c.HttpContext) is null ? Error("Sign in again: the access token isn't valid.", 401) : await next(c));
        Session Me(HttpContext ctx) => accounts.Caller(ctx)!;

        signedIn.MapPost("/auth/logout", (HttpContext ctx) =>
        {
            var me = Me(ctx);
            accounts.End(me);
            voice.Forget(me);
            return Results.NoContent();
        });
        signedIn.MapGet("/licence", () => Error("No licence: this account has no torreNex Pro subscription.", 403));
        signedIn.MapGet("/billing/plans", () => Plans);
        signedIn.MapPost("/billing/checkout", (CheckoutRequest? r, HttpContext ctx) =>
            r?.Plan is "monthly" or "yearly"
                ? Results.Ok(new { url = PageUrl(ctx, accounts.AddPage(Me(ctx), "checkout", r.Plan)) })
                : Error("Choose the monthly or the yearly plan.", 400));
        signedIn.MapPost("/billing/portal", (HttpContext ctx) =>
            Results.Ok(new { url = PageUrl(ctx, accounts.AddPage(Me(ctx), "portal", null)) }));
        // The token is random text behind a fixed prefix, not a signed ES256 JWT like the one
        // AppleTokenService.Mint builds. Apple Music's API refuses any token it cannot verify, so
        // catalogue calls made with this token fail. Only the host's fetching, caching and 12-hour
        // expiry handling run against it.
        signedIn.MapGet("/apple/developer-token", () =>
            new { token = "standin." + Accounts.NewToken(), expiresUtc = DateTimeOffset.UtcNow.AddHours(12) });

        voice.Map(signedIn.MapGroup("/voice"), Me);
        return root;
    }

    public static IResult Error(string message, int status) => Results.Json(new { message }, statusCode: status);

    private static string PageUrl(HttpContext ctx, string id) => $"{ctx.Request.Scheme}://{ctx.Request.Host}/pay/{id}";

    private static string PageHtml(Accounts.Page page)
    {
        var who = WebUtility.HtmlEncode(page.Email);
        var what = page.Kind == "checkout"
            ? $"Checkout for the {page.Plan} plan, for {who}."
            : $"Billing portal for {who}: no subscription to manage.";
        return $"<!doctype html><title>torreNex billing (stand-in)</title><h1>torreNex billing (stand-in)</h1>" +
               $"<p>{what}</p><p>This stand-in takes no payment: nothing is charged and the account stays unpaid.</p>";
    }
}
