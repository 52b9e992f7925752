using Microsoft.AspNetCore.Http;
using System.Net;
using TorreNex.Host.Install;

namespace TorreNex.Host;

/// <summary>
/// Lets the page close its own window: OK/Close finds the torreNex window and closes it.
/// </summary>
public static class KioskWindowEndpoints
{
    public static void MapKioskWindowEndpoints(this WebApplication app)
    {
        // Loopback only - it's the page's own JavaScript calling it, and nothing else has any business
        // closing the window.
        app.MapPost("/api/kiosk/close", (HttpContext http) =>
        {
            // A request with no remote address is refused as well.
            if ( http.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote) )
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var handle = Displays.FindEdgeWindow(KioskLauncher.KioskWindow);

            // A handle of 0 means no torreNex window was found.
            if ( handle == 0 )
            {
                // Nothing to close - saying so beats an invisible no-op.
                return Results.Json(new { error = "Couldn't find the torreNex window to close." }, statusCode: StatusCodes.Status409Conflict);
            }

            // Responds 204 once the close has been asked for; there is no check that the window
            // actually went away.
            Displays.Close(handle);
            return Results.NoContent();
        });
    }
}
