using System.Text.Json;
using TorreNex.Host.Account;
using TorreNex.Host.Panel;
using TorreNex.Host.Settings;

namespace TorreNex.Host.Voice;

/// <summary>
/// "Hey Alexa" for the jukebox — an opt-in Pro feature that works with no router setup: the jukebox opens an outbound connection to torreNex
/// and long-polls it for commands, and Alexa's cloud reaches the same server over the internet. GET/POST /api/voice drive the section's switch
/// (POST 409s when that's impossible — not signed in, no Pro, or the server can't be reached — so the UI can reject the click instead of saying yes
/// and carrying on). POST /api/voice/test sends a command through the server, for the Voice:Preview button — switched off
/// unless Voice:Preview is set.
/// </summary>
public static class VoiceEndpoints
{
    public static void MapVoiceEndpoints(this WebApplication app)
    {
        var voice = app.MapGroup("/api/voice").LocalOrScreen();

        voice.MapGet("/", State);

        // The switch change and the returned state share one handler, so a refused change answers
        // 409 with the reason and an accepted one answers with the fresh state the UI redraws
        // from.
        voice.MapPost("/", async (VoiceRequest r, VoiceRelayService voice, HostSettings settings, IEntitlements entitlements,
            AccountService account, IConfiguration config, CancellationToken ct) =>
            await voice.SetEnabledAsync(r.On, ct) is { } problem
                ? Results.Json(new { message = problem }, statusCode: StatusCodes.Status409Conflict)
                : Results.Ok(State(voice, settings, entitlements, account, config)));

        // Sends one command through the server, as the cloud path would — for trying the Alexa skill's commands without speakers or a skill. Switched off unless Voice:Preview is set.
        app.MapPost("/api/voice/test", async (TestRequest r, AccountService account, TorreNexApiClient api, IConfiguration config, CancellationToken ct) =>
        {
            // Answering 404 while the preview flag is off makes the route look absent rather than
            // merely refused.
            if (!config.GetValue("Voice:Preview", false)) return Results.NotFound();

            try
            {
                var result = await api.SendVoiceCommandAsync(await account.GetAccessTokenAsync(ct), r.Kind, r.Args, ct);
                return Results.Ok(result);
            }
            catch (Exception e) when (e is TorreNexApiException or HttpRequestException or SignedOutException)
            {
                return Results.Json(new { message = e.Message }, statusCode: StatusCodes.Status502BadGateway);
            }
        }).LocalOnly();
    }

    /// <summary>
    /// Each field is read separately, so the snapshot can mix a switch value and a connection
    /// status taken a moment apart.
    /// </summary>
    private static object State(VoiceRelayService voice, HostSettings settings, IEntitlements entitlements, AccountService account, IConfiguration config)
    {
        // Status is read under the service's lock, so connection, message and last-command time
        // come from one consistent moment.
        var (connection, message, lastCommand) = voice.Status;
        return new
        {
            preview = config.GetValue("Voice:Preview", false),
            pro = entitlements.Has(ProFeature.Voice),
            signedIn = account.GetStatus().SignedIn,
            enabled = settings.VoiceEnabled,
            status = connection.ToString(),
            message,
            lastCommand,
        };
    }

    public sealed record VoiceRequest(bool On);

    /// <summary>One of the action kinds (play, volume, …) and its JSON arguments — the same shape the server sends to the jukebox.</summary>
    public sealed record TestRequest(string? Kind, JsonElement? Args);
}
