using System.Net;
using TorreNex.Host.Remote;

namespace TorreNex.Host.Panel;

/// <summary>
/// Who may reach the panel's endpoints: this PC (a loopback caller), and the screens paired with it.
/// A screen is a device on the LAN showing the panel page (a TV's or a lobby tablet's browser); it
/// pairs through /panel#pair=CODE with the same code a phone remote uses, and its token then rides
/// in a cookie.
/// </summary>
public static class ScreenAccess
{
    /// <summary>The cookie a paired screen's token rides in.</summary>
    public const string CookieName = "torrenex-screen";

    /// <summary>Lets through this PC and paired screens; anyone else gets a 403.</summary>
    public static TBuilder LocalOrScreen<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (ctx, next) => IsLocal(ctx.HttpContext) || Screen(ctx.HttpContext) is not null
            ? await next(ctx)
            : Results.Json(new { error = "Only the jukebox and its paired screens can do that." }, statusCode: StatusCodes.Status403Forbidden));

    /// <summary>Lets through this PC only; anyone else, paired screens included, gets a 403.</summary>
    public static TBuilder LocalOnly<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (ctx, next) => IsLocal(ctx.HttpContext)
            ? await next(ctx)
            : Results.Json(new { error = "Only the jukebox itself can do that." }, statusCode: StatusCodes.Status403Forbidden));

    /// <summary>A paired screen, as the guards see it: not a phone, so the remote's own device
    /// routes (/me, /forget) don't take it for one.</summary>
    public sealed record PairedScreen(string Id, string Name);

    /// <summary>The paired screen behind this request, or null. Screens pair through the remote's
    /// pairing, so they only count while the remote is enabled.</summary>
    public static object? Screen(HttpContext http)
    {
        if (http.Request.Cookies[CookieName] is not { Length: > 0 } token) return null;
        var remote = http.RequestServices.GetRequiredService<RemoteService>();
        return remote.Enabled && remote.Authenticate(token) is { } device ? new PairedScreen(device.Id, device.Name) : null;
    }

    /// <summary>A request from this PC; a missing address is refused.</summary>
    private static bool IsLocal(HttpContext http) =>
        http.Connection.RemoteIpAddress is { } remote && IPAddress.IsLoopback(remote);
}
