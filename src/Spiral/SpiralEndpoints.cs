using System.Text.Json;
using TorreNex.Host.Account;
using TorreNex.Host.Panel;
using TorreNex.Host.Settings;
using Microsoft.AspNetCore.Http.HttpResults;

namespace TorreNex.Host.Spiral;

/// Endpoints for reading, pinning and testing the Spiral destination the host sends to,
/// either on this PC or elsewhere on the home network.
public static class SpiralEndpoints
{

    // Bounded, so a black-holed address can't hang the request; redirects are not followed.
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(3),
    };

    public static void MapSpiralEndpoints(this WebApplication app)
    {
        var spiral = app.MapGroup("/api/spiral").LocalOrScreen();

        spiral.MapGet("/", (HostSettings settings, IEntitlements entitlements)
            => State(settings, entitlements));

        // Writes the persisted destination and sends nothing.
        spiral.MapPost("/settings", (SettingsRequest r, HostSettings settings, IEntitlements entitlements) =>
        {
            if (!entitlements.Has(ProFeature.HomeControl))
            {
                return Results.Json(new { ok = false, error = "Home control is a torreNex Pro feature." }, statusCode: 403);
            }

            // Start from the stored values so any field left null in the request keeps what is
            // saved.
            var (enabled, host, port) = settings.Spiral;
            if (r.Host is not null)
            {
                if (!TryParseHost(r.Host, out host, out var pinnedPort))
                {
                    return Results.BadRequest(new { ok = false, error = "Enter the Spiral computer's name or IP address, like 192.168.1.20." });
                }
                // An explicit ":port" in the Host field applies unless the Port box also sets one.
                if (pinnedPort is { } p)
                {
                    port = p;
                }
            }

            if (r.Port is { } value)
            {
                // Zero and negative values are rejected, not treated as "unset".
                if (value is < 1 or > 65535)
                {
                    return Results.BadRequest(new { ok = false, error = "The port is a number from 1 to 65535." });
                }

                port = value;
            }

            // A null Enabled keeps the current flag; host may be null here, meaning this PC.
            settings.SetSpiral(r.Enabled ?? enabled, host, port);
            return Results.Ok(State(settings, entitlements));
        });

        // Not gated like /settings: a test against the stored destination is what lets someone
        // see why sends are failing, and it doesn't enable anything.
        spiral.MapPost("/test", async (HostSettings settings, CancellationToken ct) =>
        {
            var (_, host, port) = settings.Spiral;
            var where = host is null ? $"this PC (port {port})" : $"{host}:{port}";
            try
            {
                // A null host means this PC, so the test targets loopback on the stored port.
                var url = new UriBuilder("http", host ?? "127.0.0.1", port, "/panel/").Uri;
                using var response = await Http.GetAsync(url, ct);

                // A 3xx counts as failure because redirects are not followed; either way the reply
                // is HTTP 200 so the panel shows the message.
                return response.IsSuccessStatusCode
                    ? Results.Ok(new { ok = true, message = $"Spiral answered on {where}." })
                    : Results.Ok(new { ok = false, message = $"Something answered on {where}, but not a Spiral panel ({(int)response.StatusCode})." });
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // Covers refused connections and the 3-second timeout; a cancelled caller request
                // is not caught and propagates.
                return Results.Ok(new { ok = false, message = $"Couldn't reach Spiral on {where}. Is it running?" });
            }
        });
    }

    internal static object State(HostSettings settings, IEntitlements entitlements)
    {
        var (enabled, host, port) = settings.Spiral;
        return new
        {
            // A non-Pro host reports false so the panel can say so up front.
            pro = entitlements.Has(ProFeature.HomeControl),
            enabled,
            host,
            port,
        };
    }

    /// Takes a bare host/IP or a pasted http(s) URL. Returns false only for something that
    /// clearly isn't either.
    internal static bool TryParseHost(string input, out string? host, out int? port)
    {
        host = null;
        port = null;
        // Surrounding whitespace is ignored, so an all-space entry counts as blank.
        var text = input.Trim();
        if (text.Length is 0)
        {
            return true; // blank: back to Spiral on this PC
        }

        if (!text.Contains("://"))
        {
            text = "http://" + text;
        }

        // Credentials in the URL are refused, and IdnHost lets internationalised names pass the
        // host-name check.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length > 0
            || Uri.CheckHostName(uri.IdnHost) is UriHostNameType.Unknown)
        {
            return false;
        }

        if (!uri.IsDefaultPort)
        {
            port = uri.Port;
        }

        // Normalised form: loopback means this PC and is stored as null, never a literal host.
        host = uri.IsLoopback ? null : uri.Host;
        return true;
    }

    public sealed record SettingsRequest(bool? Enabled, string? Host, int? Port);
}
