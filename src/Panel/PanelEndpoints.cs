using TorreNex.Host.Remote;

namespace TorreNex.Host.Panel;

public static class PanelEndpoints
{
    public static void MapPanelEndpoints(this WebApplication app)
    {
        // Not behind LocalOrScreen: a screen isn't one until it has paired.
        app.MapPost("/api/panel/pair", (RemoteEndpoints.PairRequest req, RemoteService r, HttpContext http) =>
        {
            var (outcome, token) = r.Pair(req.Code, req.Name);
            if (outcome != RemoteService.PairOutcome.Paired)
                return RemoteEndpoints.PairAnswer(outcome, token);
            // The token stays in the cookie, out of the page's reach; ScreenAccess.Screen reads it.
            http.Response.Cookies.Append(ScreenAccess.CookieName, token!, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                // As long as browsers keep a cookie: a screen on a wall stays paired until forgotten.
                MaxAge = TimeSpan.FromDays(400),
            });
            return Results.Ok(new { name = r.Authenticate(token)?.Name });
        });
    }
}
