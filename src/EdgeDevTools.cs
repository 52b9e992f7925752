using System.Net.WebSockets;
using System.Text.Json;

namespace TorreNex.Host;

/// <summary>
/// A DevTools-protocol client of the kiosk's Edge (the protocol is Chromium's), reached through the port Edge
/// writes into its profile. One command at a time; a protocol error reply surfaces as InvalidOperationException.
/// </summary>
public sealed class EdgeDevTools : IAsyncDisposable
{
    /// <summary>The kiosk Edge's own profile; Edge writes its DevToolsActivePort file here.</summary>
    public static string ProfileDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torreNex2", "edge-profile");

    // A browser that stops answering mustn't hold up the Settings window.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);

    private readonly ClientWebSocket _socket;
    // The socket takes one send and one receive at a time, and replies are read in the caller's turn.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _nextId;

    private EdgeDevTools(ClientWebSocket socket) => _socket = socket;

    /// <summary>
    /// Connects to the browser end of the kiosk Edge's DevTools. Null when Edge hasn't written its port (never
    /// started, or the file is unreadable) or nothing answers on it (Edge has closed since).
    /// </summary>
    public static async Task<EdgeDevTools?> TryConnectAsync(CancellationToken ct)
    {
        string[] lines;
        try
        {
            // Line 1 is the port, line 2 the browser socket's path (/devtools/browser/<id>).
            lines = await File.ReadAllLinesAsync(Path.Combine(ProfileDirectory, "DevToolsActivePort"), ct);
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            return null;
        }

        if ( lines.Length < 2 || !int.TryParse(lines[0].Trim(), out var port) || port is <= 0 or > 65535
             || !lines[1].Trim().StartsWith("/devtools/", StringComparison.Ordinal) )
        {
            return null;
        }

        var socket = new ClientWebSocket();
        var connected = false;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            // Loopback only: the debugging port is never reached over the network.
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{lines[1].Trim()}"), timeout.Token);
            connected = true;
            return new EdgeDevTools(socket);
        }
        // A stale file (Edge closed) refuses the connection; a port taken by something else doesn't upgrade.
        catch ( Exception ex ) when ( ex is WebSocketException or OperationCanceledException && !ct.IsCancellationRequested )
        {
            return null;
        }
        finally
        {
            if ( !connected )
            {
                socket.Dispose();
            }
        }
    }

    /// <summary>Edge's id for the window showing the player page (path /player); null when no page is there.</summary>
    public async Task<int?> PlayerWindowIdAsync(CancellationToken ct)
    {
        if ( await PlayerTargetAsync(ct) is not { } targetId )
        {
            return null;
        }
        var result = await SendAsync("Browser.getWindowForTarget", new { targetId }, null, ct);
        return result.GetProperty("windowId").GetInt32();
    }

    /// <summary>The window's state as Edge names it: normal, minimized, maximized or fullscreen.</summary>
    public async Task<string?> GetWindowStateAsync(int windowId, CancellationToken ct)
    {
        var result = await SendAsync("Browser.getWindowBounds", new { windowId }, null, ct);
        return result.TryGetProperty("bounds", out var bounds) && bounds.TryGetProperty("windowState", out var state)
            ? state.GetString()
            : null;
    }

    /// <summary>Puts the window into <paramref name="state"/> (normal, minimized, maximized or fullscreen).</summary>
    public async Task SetWindowStateAsync(int windowId, string state, CancellationToken ct)
    {
        await SendAsync("Browser.setWindowBounds", new { windowId, bounds = new { windowState = state } }, null, ct);
    }

    /// <summary>
    /// Clicks the player page once, which counts as the user's gesture for playing sound. False when there is
    /// no player page.
    /// </summary>
    public async Task<bool> TapPlayerAsync(CancellationToken ct)
    {
        if ( await PlayerTargetAsync(ct) is not { } targetId )
        {
            return false;
        }

        // Flat mode: the page's commands travel on this socket, tagged with the session id. The session ends
        // with the socket.
        var attached = await SendAsync("Target.attachToTarget", new { targetId, flatten = true }, null, ct);
        var sessionId = attached.GetProperty("sessionId").GetString();

        // The top-left corner, where a click is least likely to land on a control (a video would pause).
        foreach ( var type in new[] { "mousePressed", "mouseReleased" } )
        {
            await SendAsync("Input.dispatchMouseEvent", new { type, x = 1, y = 1, button = "left", clickCount = 1 }, sessionId, ct);
        }
        return true;
    }

    /// <summary>Closes the connection; Edge and its windows stay as they are.</summary>
    public async ValueTask DisposeAsync()
    {
        if ( _socket.State == WebSocketState.Open )
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
            // Already going or gone; disposing below is all that's left.
            catch ( Exception ex ) when ( ex is WebSocketException or OperationCanceledException )
            {
            }
        }
        _socket.Dispose();
    }

    /// <summary>The target id of the page whose path is /player, else null.</summary>
    private async Task<string?> PlayerTargetAsync(CancellationToken ct)
    {
        var result = await SendAsync("Target.getTargets", new { }, null, ct);
        foreach ( var target in result.GetProperty("targetInfos").EnumerateArray() )
        {
            if ( target.GetProperty("type").GetString() == "page"
                 && Uri.TryCreate(target.GetProperty("url").GetString(), UriKind.Absolute, out var url)
                 && url.AbsolutePath == "/player" )
            {
                return target.GetProperty("targetId").GetString();
            }
        }
        return null;
    }

    /// <summary>
    /// Sends one command and waits for its reply, passing over the events that arrive meanwhile. Returns the
    /// reply's result; an error reply throws InvalidOperationException.
    /// </summary>
    private async Task<JsonElement> SendAsync(string method, object parameters, string? sessionId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Past the timeout the wait is cancelled (OperationCanceledException with ct not cancelled), which
            // also aborts the socket.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ReplyTimeout);

            var id = ++_nextId;
            var message = new Dictionary<string, object?> { ["id"] = id, ["method"] = method, ["params"] = parameters };
            if ( sessionId != null )
            {
                message["sessionId"] = sessionId;
            }
            await _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, timeout.Token);

            while ( true )
            {
                using var reply = await ReceiveAsync(timeout.Token);
                var root = reply.RootElement;
                // Events carry no id; replies to this command carry its id.
                if ( !root.TryGetProperty("id", out var replyId) || replyId.GetInt32() != id )
                {
                    continue;
                }
                if ( root.TryGetProperty("error", out var error) )
                {
                    var text = error.TryGetProperty("message", out var m) ? m.GetString() : error.GetRawText();
                    throw new InvalidOperationException($"Edge refused {method}: {text}");
                }
                return root.TryGetProperty("result", out var result) ? result.Clone() : default;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Reads one whole message (it may come in several frames).</summary>
    private async Task<JsonDocument> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while ( true )
        {
            var read = await _socket.ReceiveAsync(buffer, ct);
            if ( read.MessageType == WebSocketMessageType.Close )
            {
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "Edge closed the DevTools connection.");
            }
            message.Write(buffer, 0, read.Count);
            if ( read.EndOfMessage )
            {
                return JsonDocument.Parse(message.ToArray());
            }
        }
    }
}
