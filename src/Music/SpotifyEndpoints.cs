using Microsoft.AspNetCore.Http;
using TorreNex.Host.Panel;

namespace TorreNex.Host.Music;

/// <summary>Host-panel Spotify endpoints. The token is sensitive (playback
/// control of the host's own account), so the token endpoints stay on the
/// machine.</summary>
public static class SpotifyEndpoints
{
    public sealed record TokenRequest(
        string AccessToken,
        string RefreshToken,
        int ExpiresIn);

    public static void MapSpotifyEndpoints(this WebApplication app)
    {
        // Status shows only a yes/no, so it is also open to the screen; the token itself is never
        // exposed this way.
        app.MapGet("/api/spotify/status", (SpotifyAuth s) => new { connected = s.Connected }).LocalOrScreen();
        // Grant, inspect and revoke are machine-only.
        RouteGroupBuilder api = app.MapGroup("/api/spotify").LocalOnly();
        api.MapGet("/token", async (SpotifyAuth s, System.Threading.CancellationToken ct) =>
        {
            // 403 is kept separate from 404 so the panel can tell "sign in to torreNex" apart from
            // "sign in to Spotify".
            if (s.AccountRequired)
            {
                return Results.Json(new
                {
                    error = "Sign in to torreNex (Settings) to play music."
                }, statusCode: 403);
            }
            (string Token, System.DateTimeOffset ExpiresAt)? access = await s.GetAccessTokenAsync(ct);
            if (!access.HasValue)
            {
                return Results.NotFound(new
                {
                    error = "Not signed in to Spotify."
                });
            }
            return Results.Ok(new
            {
                token = access.Value.Token,
                expiresAt = access.Value.ExpiresAt
            });
        });
        api.MapPut("/token", (TokenRequest r, SpotifyAuth s) =>
        {
            // Both tokens are capped at 2000 characters so the stored file stays bounded; a
            // missing access token is refused, while a missing refresh token is allowed.
            if (string.IsNullOrWhiteSpace(r.AccessToken) || r.AccessToken.Length > 2000 || r.RefreshToken?.Length > 2000)
            {
                return Results.BadRequest(new
                {
                    error = "Incomplete Spotify sign-in."
                });
            }
            // A blank refresh token is stored as null, so once this access token expires the
            // sign-in cannot refresh and GetAccessTokenAsync returns null.
            s.Save(r.AccessToken, string.IsNullOrWhiteSpace(r.RefreshToken) ? null : r.RefreshToken, r.ExpiresIn);
            return Results.NoContent();
        });
        api.MapDelete("/token", (SpotifyAuth s) =>
        {
            s.Disconnect();
            return Results.NoContent();
        });
    }
}
