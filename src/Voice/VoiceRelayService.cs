using System.Net;
using TorreNex.Host.Account;
using TorreNex.Host.Settings;

namespace TorreNex.Host.Voice;

/// <summary>
/// Keeps the jukebox's voice connection open while the section is on and the account is qualified,
/// and reports what the switch should show. The loop long-polls the server for commands, runs each
/// once, and posts back the answer to be spoken. Either side being down just retries with a backoff.
/// Disabled, signed out, and Pro lost all close the connection and wait to be woken.
/// </summary>
public sealed class VoiceRelayService(
    AccountService account, IEntitlements entitlements, HostSettings settings, TorreNexApiClient api,
    VoiceActions actions, ILogger<VoiceRelayService> log) : BackgroundService
{
    /// <summary>How long each long-poll asks the server to hold the request open.</summary>
    internal const int WaitSeconds = 15;

    /// <summary>The server gives the jukebox ~15s to call back; leave it margin so the reply still lands inside that window.</summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(5);

    public enum Connection { Off, Connecting, Connected, ElsewhereOrSignedOut, ServerNotReady, Offline }

    /// <summary>
    /// Guards the status fields and the wake source, which the endpoints read and swap while the
    /// loop runs.
    /// </summary>
    private readonly Lock _gate = new();
    private Connection _state = Connection.Off;
    private string? _message;
    private DateTimeOffset? _lastCommandAt;
    private CancellationTokenSource _wake = new();

    public (Connection Status, string? Message, DateTimeOffset? LastCommand) Status
    { get { lock (_gate) return (_state, _message, _lastCommandAt); } }

    /// <summary>
    /// All three must hold; losing any one drops the loop back to Off at its next pass.
    /// </summary>
    private bool Wanted => settings.VoiceEnabled && account.GetStatus().SignedIn && entitlements.Has(ProFeature.Voice);

    /// <summary>
    /// Flips the section. The server is what the Alexa skill asks, so it has to know too — keep the server's
    /// copy in step. Returns a message to show when the switch can't move (the relay isn't built yet 404s).
    /// </summary>
    public async Task<string?> SetEnabledAsync(bool on, CancellationToken ct)
    {
        // Turning on asks the server first and saves the setting only after it agrees, so a
        // refusal leaves the switch off everywhere.
        if (on)
        {
            if (!account.GetStatus().SignedIn)
                return "Sign in to torreNex first (Settings → Account).";
            if (!entitlements.Has(ProFeature.Voice))
                return "Alexa voice control is a torreNex Pro feature.";

            try { await api.SetVoiceJukeboxAsync(await account.GetAccessTokenAsync(ct), true, ct); }
            catch (Exception e) when (e is TorreNexApiException or HttpRequestException or SignedOutException || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                log.LogWarning("Couldn't turn on Alexa: {Message}", e.Message);
                return e is TorreNexApiException { Status: HttpStatusCode.NotFound }
                    ? "Alexa isn't available on the torreNex server yet."
                    : "Couldn't reach the torreNex server: " + e.Message;
            }

            settings.SetVoiceEnabled(true);
        }
        else
        {
            // Turning off saves locally before telling the server, so a failed call still leaves
            // voice off here.
            settings.SetVoiceEnabled(false);

            try { await api.SetVoiceJukeboxAsync(await account.GetAccessTokenAsync(ct), false, ct); }
            catch (Exception e) when (e is TorreNexApiException or HttpRequestException or SignedOutException || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Turned off here even if the server wasn't told — not worth blocking the switch.
                log.LogInformation("Alexa turned off here; the server wasn't told ({Message}).", e.Message);
            }
        }

        // Cuts short any pending long-poll or pause so the loop re-reads Wanted at once instead of
        // after its current wait.
        Wake();
        return null;
    }

    private void Wake()
    {
        CancellationTokenSource old;
        // Swapping under the lock means the loop always picks up the new source's token on its
        // next pass, never a disposed one.
        lock (_gate) { old = _wake; _wake = new CancellationTokenSource(); }
        old.Cancel(); // the loop rebuilds its link on the new source
        old.Dispose();
    }

    private void Set(Connection state, string? message = null) { lock (_gate) (_state, _message) = (state, message); }

    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        var backoff = TimeSpan.FromSeconds(5);

        while (!stopping.IsCancellationRequested)
        {
            CancellationToken wake;
            // Captured once per pass; Wake replaces the source, so the next pass must fetch the
            // token afresh.
            lock (_gate) wake = _wake.Token;

            if (!Wanted) { Set(Connection.Off); await Pause(TimeSpan.FromSeconds(30), wake, stopping); continue; }

            try
            {
                // Only Off moves to Connecting; an Offline or Connected state keeps showing until
                // this poll settles it.
                if (Status.Status == Connection.Off) Set(Connection.Connecting);
                // Linking lets either host shutdown or a toggle abort the token fetch and the
                // long-poll.
                using var both = CancellationTokenSource.CreateLinkedTokenSource(stopping, wake);
                var token = await account.GetAccessTokenAsync(both.Token);

                // Either a command, or null once the wait runs out.
                var command = await api.NextVoiceCommandAsync(token, WaitSeconds, both.Token);
                Set(Connection.Connected);
                // Any successful poll resets the backoff, so the next failure starts again at 5
                // seconds.
                backoff = TimeSpan.FromSeconds(5);
                // The command runs under the stop token only, so a toggle mid-command still lets
                // it finish and answer.
                if (command is not null) await RunAsync(token, command, stopping);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { return; }
            catch (OperationCanceledException) when (wake.IsCancellationRequested) { continue; } // toggled off or back on — re-read Wanted at the top
            catch (TorreNexApiException ex) when (ex is { Status: HttpStatusCode.Conflict }) { Set(Connection.ElsewhereOrSignedOut, ex.Message); await Pause(TimeSpan.FromMinutes(1), wake, stopping); }
            catch (TorreNexApiException ex) when (ex is { Status: HttpStatusCode.NotFound }) { Set(Connection.ServerNotReady, "Alexa isn't available on the torreNex server yet."); await Pause(TimeSpan.FromMinutes(5), wake, stopping); }
            catch (Exception e) when (e is TorreNexApiException or HttpRequestException or SignedOutException or TaskCanceledException)
            {
                Set(Connection.Offline, e is SignedOutException ? "This jukebox isn't signed in to torreNex." : "Can't reach the torreNex server. Retrying…");
                log.LogDebug("Voice relay: {Message}", e.Message);
                await Pause(backoff, wake, stopping);
                // Backoff doubles per consecutive failure and caps at 120 seconds: 5, 10, 20, 40,
                // 80, 120, 120.
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 120));
            }
        }
    }

    /// <summary>Runs one command and posts back what to say. Bad arguments or a slow action still give an answer Alexa can read aloud.</summary>
    private async Task RunAsync(string token, VoiceCommandResponse cmd, CancellationToken stopping)
    {
        VoiceResult result;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping))
        {
            timeout.CancelAfter(CommandTimeout);
            try
            {
                // Missing or blank arguments become an empty object, so actions always get a JSON
                // object root.
                using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(cmd.Args) ? "{}" : cmd.Args);
                // Clone keeps the element valid after the document is disposed at the end of this
                // block.
                result = await actions.RunAsync(cmd.Kind, doc.RootElement.Clone(), timeout.Token);
            }
            catch (System.Text.Json.JsonException) { result = new VoiceResult(false, "Sorry, I didn't understand that."); }
            catch (OperationCanceledException) when (!stopping.IsCancellationRequested) { result = new VoiceResult(false, "Sorry, that took too long."); }
        }

        // Stamped after the action whether it succeeded or not, so it records the last command
        // handled.
        lock (_gate) _lastCommandAt = DateTimeOffset.UtcNow;
        log.LogInformation("Alexa: {Kind} → {Say}", cmd.Kind, result.Say);

        await api.SendVoiceResultAsync(token, cmd.Id, result.Ok, result.Say, stopping);
    }

    private static async Task Pause(TimeSpan delay, CancellationToken wake, CancellationToken stopping)
    {
        // Cancellation just ends the pause early; the loop checks stopping and Wanted itself.
        try { using var both = CancellationTokenSource.CreateLinkedTokenSource(wake, stopping); await Task.Delay(delay, both.Token); }
        catch (OperationCanceledException) { /* woken or stopping — the loop re-checks */ }
    }
}
