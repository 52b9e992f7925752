using System.Net;

using TorreNex.Host.Panel;

namespace TorreNex.Host.Account;

/// <summary>The account, licence and billing endpoints, under <c>/api/account/*</c>.</summary>
public static class AccountEndpoints
{
    public static void MapAccountEndpoints(this WebApplication app)
    {
        // Everything here changes the signed-in account — reading a licence or starting a
        // checkout included (the returned links carry the account's own secret) — so on the lobby
        // screen these need the passphrase like the settings ones do.
        var api = app.MapGroup("/api/account").LocalOrScreen();

        api.MapGet("/", (AccountService account) => account.GetStatus());

        api.MapPost("/login", async (SendCodeRequest body, AccountService account, CancellationToken ct) =>
            await Run(async () =>
            {
                // Blank or whitespace-only addresses are refused here, before any code is sent, so
                // the service never gets an empty address.
                if (string.IsNullOrWhiteSpace(body.Email))
                    return Results.BadRequest(new { error = "Enter your email address." });

                await account.SendCodeAsync(body.Email, ct, body.Via);
                // Returning the full status lets the settings screen redraw from this one reply
                // instead of fetching it again.
                return Results.Ok(account.GetStatus());
            }));

        api.MapPost("/verify", async (VerifyRequest body, AccountService account, CancellationToken ct) =>
            await Run(async () =>
            {
                if (string.IsNullOrWhiteSpace(body.Code))
                    return Results.BadRequest(new { error = "Enter the code." });

                await account.VerifyCodeAsync(body.Code, ct);
                return Results.Ok(account.GetStatus());
            }));

        // Cancelling makes no remote call, so it needs no Run wrapper or cancellation token.
        api.MapPost("/cancel", (AccountService account) =>
        {
            account.CancelPendingSignIn();
            return Results.Ok(account.GetStatus());
        });

        api.MapPost("/logout", async (AccountService account, CancellationToken ct) =>
            await Run(async () =>
            {
                await account.SignOutAsync(ct);
                return Results.Ok(account.GetStatus());
            }));

        api.MapPost("/licence/refresh", async (AccountService account, CancellationToken ct) =>
            await Run(async () =>
            {
                await account.RefreshLicenceAsync(ct);
                return Results.Ok(account.GetStatus());
            }));

        api.MapPost("/checkout", async (CheckoutRequest body, AccountService account, CancellationToken ct) =>
            await Run(async () =>
            {
                // A missing or null body falls back to the monthly plan; an unknown plan name is
                // passed on as given, for the service to accept or reject.
                var url = await account.CreateCheckoutUrlAsync(body?.Plan ?? "monthly", ct);
                return Results.Ok(new { url });
            }));

        api.MapGet("/plans", async (AccountService account, CancellationToken ct) =>
            await Run(async () => Results.Ok(await account.GetPlansAsync(ct))));

        api.MapPost("/portal", async (AccountService account, CancellationToken ct) =>
            await Run(async () =>
            {
                var url = await account.CreatePortalUrlAsync(ct);
                return Results.Ok(new { url });
            }));
    }

    /// <summary>Turns the service's exceptions into ones the front end can show — including the
    /// server's own message, which is the actionable bit (it names the account's next step).</summary>
    static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (TorreNexApiException e)
        {
            // Pass 4xx through with the api's message — "incorrect code", "sign-in locked", and so
            // on. Any other failure is a server/network problem; surface it as 502 rather than
            // replaying an unfamiliar status the Panel can't translate either way.
            var status = e.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                  or HttpStatusCode.NotFound or HttpStatusCode.Conflict
                  or HttpStatusCode.TooManyRequests
                ? (int)e.Status
                : StatusCodes.Status502BadGateway;
            // Only 400, 401, 404, 409 and 429 keep their own status; a 500 or 403 from the api
            // reaches the Panel as 502, still carrying the api's message.
            return Results.Json(new { error = e.Message }, statusCode: status);
        }
        catch (SignedOutException e)
        {
            return Results.Json(new { error = e.Message }, statusCode: StatusCodes.Status401Unauthorized);
        }
        catch (InvalidOperationException e)
        {
            // Runs after the api exception catch, so the service's own state errors, such as
            // verifying with no sign-in pending, become 400 with their message.
            return Results.Json(new { error = e.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (HttpRequestException)
        {
            // A network failure carries no server message, so this fixed text stands in for it,
            // and 503 marks it apart from the 502 of a failing api.
            return Results.Json(new { error = "Can't reach torreNex. Check the internet connection." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    public sealed record SendCodeRequest(string Email, string? Via = null);
    public sealed record VerifyRequest(string Code);
    public sealed record CheckoutRequest(string Plan);
}
