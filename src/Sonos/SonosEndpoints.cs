using TorreNex.Host.Panel;
using TorreNex.Host.Settings;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.Features;

namespace TorreNex.Host.Sonos;

public static class SonosEndpoints
{
    // The HTTP side of Sonos control: what a web control surface drives, and
    // where the settings are saved from.
    public static void MapSonosEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/sonos").LocalOrScreen();

        group.MapGet("/", (SonosService s) => s.Snapshot);

        // Save the settings first and *then* rescan.
        group.MapPost("/settings", (SettingsRequest r, HostSettings settings, SonosService s) =>
        {
            // A null Enabled leaves the saved on/off state untouched, so a request can change only
            // the input.
            if (r.Enabled is { } on) settings.SetSonosEnabled(on);
            // A null InputUuid leaves the saved input alone, while an empty string clears it.
            if (r.InputUuid is not null)
            {
                // The device is looked up in the current snapshot, so only a speaker already seen
                // with a Line-In can be saved.
                var input = s.Snapshot.LineInDevices.FirstOrDefault(d => d.Uuid == r.InputUuid);
                // An empty id matches nothing and is allowed through; input stays null and the
                // saved input is cleared to null, null.
                if (r.InputUuid.Length > 0 && input is null)
                    return Results.BadRequest(new { error = "That Sonos device has no Line-In." });

                settings.SetSonosInput(input?.Uuid, input?.Name);
            }
            // This comes after both saves so the rescan runs against the new settings.
            s.Poke();
            return Results.NoContent();
        });

        // Controls go in a nested group so the Pro filter and error mapping cover only them, never
        // the snapshot or the settings route.
        MapControls(group.MapGroup(""));
    }

    // The playback controls, gated behind the Pro entitlement. The check sits
    // before the handler runs, so a request that is going to be refused never
    // reaches a speaker.
    internal static void MapControls(RouteGroupBuilder c)
    {
        // The filter is added to the whole group, so every control route below inherits both the
        // entitlement check and the error mapping.
        c.AddEndpointFilter(async (ctx, next) =>
        {
            var s = ctx.HttpContext.RequestServices.GetRequiredService<SonosService>();
            // The service is resolved per request, so the entitlement is read at request time
            // rather than when the routes are mapped.
            if (!s.Allowed)
                return Results.Json(new { error = "Sonos control is a torreNex Pro feature." }, statusCode: 403);
            try
            {
                return await next(ctx);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or ArgumentException)
            {
                // A request the service refuses is an answer rather than a
                // failure, and one the page can say something useful about.
                return Results.Json(new { error = ex.Message }, statusCode: 409);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SonosException)
            {
                // A speaker that is off the network is an ordinary event at a venue.
                // That must not surface as a 500.
                return Results.Json(new { error = "That Sonos speaker didn't respond. Is it powered on?" }, statusCode: 502);
            }
        });

        c.MapPost("/groups/{id}/play", async (string id, SonosService s, CancellationToken ct) =>
        {
            await s.PlayAsync(id, ct);
            return Results.NoContent();
        });
        c.MapPost("/groups/{id}/pause", async (string id, SonosService s, CancellationToken ct) =>
        {
            await s.PauseAsync(id, ct);
            return Results.NoContent();
        });
        c.MapPost("/groups/{id}/next", async (string id, SonosService s, CancellationToken ct) =>
        {
            await s.NextAsync(id, ct);
            return Results.NoContent();
        });
        c.MapPost("/groups/{id}/volume", async (string id, VolumeRequest r, SonosService s, CancellationToken ct) =>
        {
            await s.SetGroupVolumeAsync(id, r.Volume, ct);
            return Results.NoContent();
        });
        c.MapPost("/groups/{id}/source", async (string id, SourceRequest r, SonosService s, CancellationToken ct) =>
        {
            await s.SetSourceAsync(id, r.Kind, r.DeviceUuid, ct);
            return Results.NoContent();
        });

        c.MapPost("/rooms/{uuid}/volume", async (string uuid, VolumeRequest r, SonosService s, CancellationToken ct) =>
        {
            await s.SetRoomVolumeAsync(uuid, r.Volume, ct);
            return Results.NoContent();
        });
        c.MapPost("/rooms/{uuid}/join", async (string uuid, JoinRequest r, SonosService s, CancellationToken ct) =>
        {
            await s.JoinAsync(uuid, r.GroupId, ct);
            return Results.NoContent();
        });
        c.MapPost("/rooms/{uuid}/leave", async (string uuid, SonosService s, CancellationToken ct) =>
        {
            await s.LeaveAsync(uuid, ct);
            return Results.NoContent();
        });
    }

    public sealed record SettingsRequest(bool? Enabled, string? InputUuid);
    public sealed record VolumeRequest(int Volume);
    public sealed record SourceRequest(string Kind, string? DeviceUuid);
    public sealed record JoinRequest(string GroupId);
}
