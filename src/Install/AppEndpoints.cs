/*
 * Maps the panel's /api/app routes, which report and change app-level state: the update status,
 * the start-with-Windows setting, the firewall rule for the guest port and the logs folder. All
 * routes sit in a group wrapped by ScreenAccess.LocalOrScreen, and the firewall and quit routes
 * are also wrapped by ScreenAccess.LocalOnly. The guestPort argument is captured by the status and
 * firewall handlers, so reads and changes target the same port.
 */
using TorreNex.Host.Panel;
using TorreNex.Host.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;


namespace TorreNex.Host.Install;

/// <summary>
/// Application lifecycle for the panel: status, updates, start with Windows, firewall rule,
/// log folder.
/// </summary>
public static class AppEndpoints
{
    public sealed record AppSettingsRequest(bool? AutoInstall, bool? StartWithWindows);

    public static void MapAppEndpoints(this WebApplication app, int guestPort)
    {
        var api = ScreenAccess.LocalOrScreen(app.MapGroup("/api/app"));
        api.MapGet("/", (UpdateService updates) => Results.Ok(new
        {
            current = updates.Current,
            startWithWindows = StartWithWindows.IsOn,
            firewall = PhoneFirewall.IsAllowed(guestPort),
            logsFolder = FileLoggerProvider.Folder,
        }));
        api.MapPut("/settings", (AppSettingsRequest r, UpdateService updates) =>
        {
            // Both fields are optional, and a null leaves that setting as it was, so a body of
            // {"AutoInstall":true} changes only auto-install.
            if (r.AutoInstall is { } auto) updates.AutoInstall = auto;
            if (r.StartWithWindows is { } on) StartWithWindows.Set(on);
            return Results.NoContent();
        });
        api.MapPost("/updates/check", async (UpdateService updates) =>
        {
            // The check runs with no cancellation token, so it can't be cut short by the request,
            // and the refreshed Current is returned afterwards.
            await updates.CheckAsync(default);
            return Results.Ok(updates.Current);
        });
        api.MapPost("/updates/apply", (UpdateService updates) =>
            updates.Apply() ? Results.NoContent() : Results.Json(new { error = "No update is ready to install." }, statusCode: 409));
        // The firewall rule lets the phone connect, so only this PC may change it.
        ScreenAccess.LocalOnly(api.MapPost("/firewall/allow", async () =>
        {
            // AllowAsync can return false even when a rule already exists, so IsAllowed is checked
            // again; a null from IsAllowed still counts as failure.
            var added = await PhoneFirewall.AllowAsync(guestPort);
            return added || PhoneFirewall.IsAllowed(guestPort) == true
                ? Results.NoContent()
                : Results.Json(new { error = "Windows didn't allow it (an administrator has to say Yes)." }, statusCode: 409);
        }));
        // The panel's Quit button.
        ScreenAccess.LocalOnly(api.MapPost("/quit", (IHostApplicationLifetime life) =>
        {
            // Close the TV and remote screens first, so the app really ends.
            foreach (var name in new[] { KioskLauncher.PlayerWindow, KioskLauncher.KioskWindow })
            {
                // A handle of 0 means no such Edge window was found.
                var window = Displays.FindEdgeWindow(name);
                if (window != 0) Displays.Close(window);
            }
            // The handler returns its 204 without waiting, and shutdown starts about half a second
            // later on a continuation.
            _ = Task.Delay(500).ContinueWith(_ => life.StopApplication());
            return Results.NoContent();
        }));
    }
}
