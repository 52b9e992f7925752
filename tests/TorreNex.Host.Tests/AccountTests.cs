/*
 * Drives the account endpoints end to end through a Jukebox host and its kiosk client. The first
 * test covers a sign-in by emailed code and shows that neither a licence refresh nor the billing
 * pages lift a free account to a paid plan. The second checks that the stored sign-in survives a
 * restart without the email in plain text, and that a sign-out still completes locally when the
 * account service never answers. The third checks that the licence worker asks for a licence that
 * was never fetched.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace TorreNex.Host.Tests;

public class AccountTests
{
    [Fact]
    public async Task Signing_in_by_code_gives_a_free_account_that_billing_cannot_make_paid()
    {
        using var jukebox = new Jukebox();
        // A verify call before any login has started is refused with 400, and so is a login whose
        // email is only a space.
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Post("/api/account/verify", new { code = "123456" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await jukebox.Post("/api/account/login", new { email = " " })).StatusCode);
        var pending = await (await jukebox.Post("/api/account/login", new { email = "bar@example.com" })).Content.ReadFromJsonAsync<JsonNode>();
        Assert.Equal("bar@example.com", pending!["pendingEmail"]!.GetValue<string>());
        // A wrong code gives 401 and leaves the account signed out. The cancel call that follows
        // clears the pending email.
        var wrong = await jukebox.Post("/api/account/verify", new { code = "000000x" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.False((await jukebox.Json("/api/account"))["signedIn"]!.GetValue<bool>());
        await jukebox.Post("/api/account/cancel");
        Assert.Null((await jukebox.Json("/api/account"))["pendingEmail"]);

        await jukebox.SignIn("bar@example.com");
        var status = await jukebox.Json("/api/account");
        Assert.Equal((true, "bar@example.com", "free"), (status["signedIn"]!.GetValue<bool>(),
            status["email"]!.GetValue<string>(), status["plan"]!.GetValue<string>()));
        // A free account reports an empty features list, so no Pro feature is on.
        Assert.Empty(status["features"]!.AsArray());

        // The account service refuses the licence: the plan stays free.
        var refreshed = await jukebox.Post("/api/account/licence/refresh");
        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        Assert.Equal("free", (await refreshed.Content.ReadFromJsonAsync<JsonNode>())!["plan"]!.GetValue<string>());

        // Billing answers are handed on; paying happens on the service's page, so the plan stays free.
        Assert.NotEmpty((await jukebox.Json("/api/account/plans")).AsArray());
        // Checkout and portal both answer 200 with a non-empty URL, and the plan is checked again
        // afterwards to show that neither call changed it.
        foreach (var page in new[] { "/api/account/checkout", "/api/account/portal" })
        {
            var answer = await jukebox.Post(page, new { plan = "yearly" });
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.False(string.IsNullOrEmpty((await answer.Content.ReadFromJsonAsync<JsonNode>())!["url"]!.GetValue<string>()));
        }
        Assert.Equal("free", (await jukebox.Json("/api/account"))["plan"]!.GetValue<string>());

        await jukebox.Post("/api/account/logout");
        Assert.False((await jukebox.Json("/api/account"))["signedIn"]!.GetValue<bool>());
        // After logout the plans list answers 401, so it is open only to a signed-in account.
        Assert.Equal(HttpStatusCode.Unauthorized, (await jukebox.Kiosk.GetAsync("/api/account/plans")).StatusCode);
    }

    [Fact]
    public async Task The_sign_in_is_kept_encrypted_across_restarts()
    {
        // The temporary folder is shared by two hosts in turn. The first is disposed before the
        // file is read and before the second starts on the same data.
        var data = Directory.CreateTempSubdirectory().FullName;
        using (var jukebox = new Jukebox(data))
            await jukebox.SignIn("kept@example.com");
        Assert.DoesNotContain("kept@example.com", File.ReadAllText(Path.Combine(data, "account.bin")));

        // Restarted with an account service that never answers: a sign-out given up on still signs out here.
        using var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var restarted = new Jukebox(data, settings: [("TorreNexApi:BaseUrl", "http://" + silent.LocalEndpoint + "/")]);
        Assert.Equal("kept@example.com", (await restarted.Json("/api/account"))["email"]!.GetValue<string>());
        using var giveUp = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // The kiosk call is abandoned after one second. The account is then read through Until
        // with a signed-out predicate, because the local sign-out is expected to finish even
        // though the remote call never does.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => restarted.Kiosk.PostAsync("/api/account/logout", null, giveUp.Token));
        Assert.False((await Jukebox.Until(() => restarted.Json("/api/account"), s => !s["signedIn"]!.GetValue<bool>()))["signedIn"]!.GetValue<bool>());
    }

    [Fact]
    public async Task The_licence_worker_asks_again_for_a_licence_it_never_got()
    {
        using var jukebox = new Jukebox();
        await jukebox.SignIn("worker@example.com");
        var account = jukebox.Get<Account.AccountService>();
        var asked = new TaskCompletionSource();
        // The handler is attached before the worker starts, and TrySetResult tolerates repeated
        // Changed events, so the first refresh is never missed.
        account.Changed += () => asked.TrySetResult();
        // The account service refused the licence at sign-in, so none was ever fetched: stale.
        Assert.True(account.LicenceIsStale(TimeSpan.FromHours(24)));

        using var worker = new Account.LicenceRefreshWorker(account);
        await worker.StartAsync(default);
        // WaitAsync throws a TimeoutException if Changed is not raised within ten seconds, which
        // fails the test.
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await worker.StopAsync(default);
        Assert.Equal("free", account.GetStatus().Plan);
    }
}
