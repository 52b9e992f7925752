// Stand-in for the account service's voice relay (api/cv2/voice/...): one jukebox per account
// switches voice on, long-polls for commands and posts back what to say; a voice/command (what
// Alexa's cloud would send) is queued for that jukebox and waits about 15 s for its answer.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

namespace TorreNex.StandIns;

/// <summary>Per account: which session is the voice jukebox, and the commands waiting for it.</summary>
public sealed class VoiceRelay(ILogger<VoiceRelay> log)
{
    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(15);

    private readonly ConcurrentDictionary<string, Line> _lines = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<Answer>> _waiting = new();
    private long _lastCommand;

    private sealed class Line
    {
        public Session? Jukebox;
        public readonly Channel<Command> Queue = Channel.CreateUnbounded<Command>();
    }

    public sealed record Command(long Id, string Kind, string? Args);
    public sealed record Answer(bool Ok, string Say);
    public sealed record SwitchRequest(bool On);
    public sealed record ResultRequest(long Id, bool Ok, string? Say);
    public sealed record CommandRequest(string? Kind, JsonElement? Args);

    public void Map(RouteGroupBuilder voice, Func<HttpContext, Session> me)
    {
        voice.MapPost("/jukebox", (SwitchRequest? r, HttpContext ctx) =>
        {
            var s = me(ctx);
            var line = LineOf(s);
            lock (line)
            {
                if (r?.On == true) line.Jukebox = s;
                else if (line.Jukebox?.Id == s.Id) line.Jukebox = null;
            }
            log.LogInformation("Voice for {Email}: jukebox is {Device}.", s.Email, line.Jukebox?.Device ?? "none");
            return Status(s);
        });
        voice.MapGet("/status", (HttpContext ctx) => Status(me(ctx)));

        voice.MapGet("/next", async (int? wait, HttpContext ctx) =>
        {
            var s = me(ctx);
            var line = LineOf(s);
            if (line.Jukebox is not { } jukebox || jukebox.Id != s.Id)
                return AccountEndpoints.Error(line.Jukebox is null
                    ? "Voice control is switched off for this account."
                    : $"Voice control is on for another jukebox ({line.Jukebox.Device}).", 409);

            using var hold = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            hold.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(wait ?? 15, 0, 30)));
            try
            {
                while (true)
                {
                    // Commands whose sender gave up waiting are dropped, not delivered late.
                    var command = await line.Queue.Reader.ReadAsync(hold.Token);
                    if (_waiting.ContainsKey(command.Id)) return Results.Ok(new { id = command.Id, kind = command.Kind, args = command.Args });
                }
            }
            catch (OperationCanceledException) { return Results.NoContent(); }
        });

        voice.MapPost("/result", (ResultRequest? r) =>
        {
            // A late or unknown answer is accepted and dropped: nobody is waiting for it.
            if (r is not null && _waiting.TryRemove(r.Id, out var waiter)) waiter.TrySetResult(new Answer(r.Ok, r.Say ?? ""));
            return Results.NoContent();
        });

        voice.MapPost("/command", async (CommandRequest? r, HttpContext ctx) =>
        {
            var s = me(ctx);
            if (string.IsNullOrWhiteSpace(r?.Kind)) return AccountEndpoints.Error("Say which command to send (kind).", 400);
            var line = LineOf(s);
            if (line.Jukebox is not { } jukebox)
                return Results.Ok(new { status = "off", ok = false, say = "No jukebox has voice control switched on." });

            var command = new Command(Interlocked.Increment(ref _lastCommand), r.Kind, r.Args?.GetRawText());
            var waiter = new TaskCompletionSource<Answer>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting[command.Id] = waiter;
            line.Queue.Writer.TryWrite(command);
            try
            {
                var answer = await waiter.Task.WaitAsync(AnswerWithin, ctx.RequestAborted);
                return Results.Ok(new { status = "done", ok = answer.Ok, say = answer.Say });
            }
            catch (TimeoutException)
            {
                return Results.Ok(new { status = "timeout", ok = false, say = $"{jukebox.Device} didn't answer in time." });
            }
            finally { _waiting.TryRemove(command.Id, out _); }
        });
    }

    /// <summary>A signed-out jukebox stops being the account's voice jukebox.</summary>
    public void Forget(Session s)
    {
        var line = LineOf(s);
        lock (line) if (line.Jukebox?.Id == s.Id) line.Jukebox = null;
    }

    private Line LineOf(Session s) => _lines.GetOrAdd(s.Email, _ => new Line());

    /// <summary>VoiceStatusResponse: the jukebox's name, whether it is the caller, and Pro (never held here).</summary>
    private object Status(Session s)
    {
        var jukebox = LineOf(s).Jukebox;
        return new { jukebox = jukebox?.Device, thisJukebox = jukebox?.Id == s.Id, pro = false };
    }
}
