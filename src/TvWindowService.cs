using System.Text.Json;
using TorreNex.Host.Catalog;
using TorreNex.Host.Install;

namespace TorreNex.Host;

/// <summary>
/// Puts the TV window (the <c>cvPlayer</c> Edge window) full-screen on the chosen physical display.
/// </summary>
public sealed class TvWindowService(CatalogStore store, ILogger<TvWindowService> log)
{
    private const string Key = "tv-display";

    // One placement at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The display the TV window is placed on, by Id.</summary>
    public string? SavedDisplayId
    {
        get
        {
            try
            {
                var json = store.GetState(Key);
                // Unreadable saved JSON reads as no display chosen.
                return json == null ? null : JsonSerializer.Deserialize<Saved>(json)?.Id;
            }
            catch ( JsonException )
            {
                return null;
            }
        }
        // Null clears the stored choice.
        set => store.SetState(Key, value == null ? null : JsonSerializer.Serialize(new Saved(value)));
    }

    private sealed record Saved(string Id);

    /// <summary>Why a placement did or didn't happen - the Settings window turns this into a sentence.</summary>
    public enum Outcome
    {
        /// <summary>It's now on the chosen display.</summary>
        Placed,

        /// <summary>No display has been chosen yet.</summary>
        NoDisplayChosen,

        /// <summary>The chosen display isn't connected right now.</summary>
        DisplayNotConnected,

        /// <summary>cvPlayer never opened a window.</summary>
        WindowNotOpen,

        /// <summary>It's on the display, but Edge wouldn't make it full-screen - it's left maximised.</summary>
        MaximizedOnly,
    }

    /// <summary>
    /// Waits for cvPlayer's window, moves it onto the chosen display and asks Edge to make it full screen.
    /// </summary>
    public async Task<Outcome> PlaceAsync(TimeSpan waitForWindow, CancellationToken ct)
    {
        // Nothing to move it to yet - checking before the wait means Settings doesn't sit there on the way
        // to saying so.
        if ( SavedDisplayId is not { } id )
        {
            return Outcome.NoDisplayChosen;
        }

        await _gate.WaitAsync(ct);
        try
        {
            // Id, not position: positions change with arrangement, Id doesn't.
            var screen = Displays.List().FirstOrDefault(d => d.Id == id);

            if ( screen == null )
            {
                return Outcome.DisplayNotConnected;
            }

            var hwnd = Displays.FindEdgeWindow(KioskLauncher.PlayerWindow);
            var waited = TimeSpan.Zero;

            // Polls every 250 ms; a waitForWindow of 1 s gives up to four retries after the first
            // look, and TimeSpan.Zero only looks once.
            while ( hwnd == 0 && waited < waitForWindow )
            {
                await Task.Delay(250, ct);
                hwnd = Displays.FindEdgeWindow(KioskLauncher.PlayerWindow);
                waited += TimeSpan.FromMilliseconds(250);
            }

            if ( hwnd == 0 )
            {
                return Outcome.WindowNotOpen;
            }

            // Checked before connecting to Edge, so a window already on the screen never touches
            // DevTools.
            if ( Displays.Covers(hwnd, screen) )
            {
                // Already there - leave it, so re-saving without moving anything doesn't make it flash.
                return Outcome.Placed;
            }

            // Null when Edge isn't reachable; placement then falls back to moving and maximising.
            await using var edge = await EdgeDevTools.TryConnectAsync(ct);

            int? windowId = null;

            try
            {
                if ( edge != null )
                {
                    windowId = await edge.PlayerWindowIdAsync(ct);
                }

                // Put it back to the normal state before it's moved.
                if ( windowId is { } w && await edge!.GetWindowStateAsync(w, ct) != "normal" )
                {
                    await edge.SetWindowStateAsync(w, "normal", ct);
                    // Gives the state change time to take effect before the window is moved.
                    await Task.Delay(400, ct);
                }
            }
            // The CDP connection is a WebSocket, and a closed socket or failed connect surfaces as
            // WebSocketException.
            catch ( Exception ex ) when ( ex is System.Net.WebSockets.WebSocketException or InvalidOperationException or OperationCanceledException && !ct.IsCancellationRequested )
            {
                log.LogWarning(ex, "Couldn't talk to Edge about the TV window.");
                // Without a window Id the code skips full-screen and goes straight to maximising.
                windowId = null;
            }

            Displays.MoveOnto(hwnd, screen);

            // Let it settle on the new screen before asking Edge to fill it.
            await Task.Delay(400, ct);

            if ( windowId is { } wid )
            {
                try
                {
                    await edge!.SetWindowStateAsync(wid, "fullscreen", ct);
                    return Outcome.Placed;
                }
                catch ( Exception ex ) when ( ex is System.Net.WebSockets.WebSocketException or InvalidOperationException or OperationCanceledException && !ct.IsCancellationRequested )
                {
                    log.LogWarning(ex, "Edge didn't make the TV window full screen.");
                }
            }

            // Reached when Edge couldn't be reached or refused full-screen; the window is still on
            // the chosen display.
            Displays.Maximize(hwnd);
            return Outcome.MaximizedOnly;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Taps the cvPlayer window once, so Edge lets it play sound.
    /// Returns false when there's nothing to tap (no window, or Edge not answering).
    /// </summary>
    public async Task<bool> UnlockAsync(CancellationToken ct)
    {
        try
        {
            await using var edge = await EdgeDevTools.TryConnectAsync(ct);
            // Returns false without throwing when Edge isn't reachable.
            return edge != null && await edge.TapPlayerAsync(ct);
        }
        catch ( Exception ex ) when ( ex is System.Net.WebSockets.WebSocketException or InvalidOperationException or OperationCanceledException && !ct.IsCancellationRequested )
        {
            log.LogWarning(ex, "Couldn't tap the TV window to let it play sound.");
            return false;
        }
    }
}
