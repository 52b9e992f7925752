using TorreNex.Host.Panel;

namespace TorreNex.Host.Settings;

/// <summary>
/// The TV-window surface: list the connected displays, choose one, place the window or unlock the kiosk.
///
/// <para>The group is open to this machine or a screen (<see cref="ScreenAccess"/>); /unlock is wholly local.</para>
/// </summary>
public static class TvWindowEndpoints
{
    public static void MapTvWindowEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api/tv").LocalOrScreen();

        api.MapGet("/displays", (TvWindowService tv) =>
        {
            // Read once so every display's "selected" flag is compared against the same value.
            var saved = tv.SavedDisplayId;
            return Results.Ok(new
            {
                saved,
                displays = Displays.List().Select(d => new
                {
                    d.Id,
                    d.Name,
                    d.Number,
                    d.Width,
                    d.Height,
                    d.Primary,
                    d.HasKiosk,
                    selected = d.Id == saved
                })
            });
        });

        // Choosing a screen is what places the window there. Refuse a screen that's gone, rather than saving it
        // and placing on a signature nothing matches.
        api.MapPost("/display", async (ChooseRequest req, TvWindowService tv, CancellationToken ct) =>
        {
            // A blank id and an id that no connected display reports are both refused with 400, so
            // nothing is saved.
            if (string.IsNullOrWhiteSpace(req.Id) || Displays.List().All(d => d.Id != req.Id))
                return Results.BadRequest(new { error = "That screen isn't connected any more." });

            // The choice is saved before placing, so it stays saved even when placement does not
            // report Placed.
            tv.SavedDisplayId = req.Id;
            var outcome = await tv.PlaceAsync(TimeSpan.Zero, ct);
            return Reply(outcome);
        });

        // Put the window on the saved screen again.
        api.MapPost("/place", async (TvWindowService tv, CancellationToken ct) =>
        {
            // Unlike choosing a screen, re-placing passes a four-second span rather than zero.
            var outcome = await tv.PlaceAsync(TimeSpan.FromSeconds(4), ct);
            return Reply(outcome);
        });

        // Local only (ScreenAccess.LocalOnly): lifting the kiosk restrictions is the local machine's business,
        // not a TV's browser.
        app.MapPost("/api/tv/unlock", async (TvWindowService tv, CancellationToken ct) =>
        {
            var applied = await tv.UnlockAsync(ct);
            return Results.Ok(new { applied });
        }).LocalOnly();
    }

    private static IResult Reply(TvWindowService.Outcome outcome)
    {
        // The enum member name is turned into camelCase so the JSON "outcome" field follows the
        // same naming as the rest of the reply, e.g. MaximizedOnly becomes "maximizedOnly".
        var outcomeName = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(outcome.ToString());
        var message = outcome switch
        {
            TvWindowService.Outcome.Placed => "The player is full screen on that screen.",
            TvWindowService.Outcome.WindowNotOpen => "Opening the player window…",
            TvWindowService.Outcome.DisplayNotConnected => "The chosen TV screen isn't connected.",
            TvWindowService.Outcome.MaximizedOnly => "Moved the player there. Restart torreNex with Start-torreNex to have it fill the screen.",
            _ => (string?)null
        };
        return Results.Ok(new { outcome = outcomeName, message });
    }

    public record ChooseRequest(string Id);
}
