using System.Collections.Concurrent;
using TorreNex.Host.Account;
using TorreNex.Host.Settings;

namespace TorreNex.Host.Sonos;

public sealed class SonosService : BackgroundService
{
    static readonly TimeSpan PollEvery       = TimeSpan.FromSeconds(3);
    static readonly TimeSpan RediscoverEvery = TimeSpan.FromMinutes(5);

    SonosClient      sonos;
    HostSettings     settings;
    IEntitlements    entitlements;
    ILogger<SonosService> log;

    readonly ConcurrentDictionary<string, (bool lineIn, bool tv)>
        _caps = new();
    readonly SemaphoreSlim _wake = new(0);

    volatile SonosSnapshot _snapshot = new(false, false, "off", null, null,
                                           Array.Empty<SonosGroup>(), Array.Empty<SonosDevice>(),
                                           DateTimeOffset.UtcNow);
    volatile IReadOnlyDictionary<string, string> _roomIps = new Dictionary<string, string>();

    List<string>   _seeds = new();
    DateTimeOffset _lastDiscovery = DateTimeOffset.MinValue;

    public SonosService(SonosClient sonos, HostSettings settings,
                        IEntitlements entitlements, ILogger<SonosService> log)
    {
        this.sonos = sonos;
        this.settings = settings;
        this.entitlements = entitlements;
        this.log = log;
    }

    public SonosSnapshot Snapshot => _snapshot;

    // Checked on every read, so a change of account takes effect at the next poll.
    public bool Allowed => entitlements.Has(ProFeature.Sonos);

    public void Poke() => _wake.Release();

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                if (!settings.SonosEnabled || !Allowed)
                    _snapshot = Empty("off");
                else
                    await RefreshAsync(stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                // Keeping the previous group list is deliberate: a transient failure must not
                // empty the list the app is showing.
                log.LogWarning(e, "Sonos refresh failed");
                // The group list survives an error, but the seeds are cleared so the next poll
                // runs discovery again instead of trusting addresses that just failed.
                _snapshot = Empty("error", "Couldn't reach the Sonos system. Retrying…") with { Groups = _snapshot.Groups };
                _seeds = new();
            }

            // Poke releases the semaphore, so a command ends the three-second wait early and the
            // next poll shows its effect; the continuation swallows both the timeout result and
            // cancellation, and the loop condition then handles the stop.
            await _wake.WaitAsync(PollEvery, stop).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    async Task RefreshAsync(CancellationToken ct)
    {
        // Discovery runs rarely; every other poll trusts the topology we already have.
        if (_seeds.Count == 0 || DateTimeOffset.UtcNow - _lastDiscovery > RediscoverEvery)
        {
            // Only say we're looking if we have nothing on screen to show.
            if (_snapshot.Groups.Count == 0)
                _snapshot = Empty("searching", "Looking for Sonos on your network…");

            // Addresses already known are kept as well, so a lossy discovery doesn't lose a room.
            var found = await sonos.DiscoverAsync(TimeSpan.FromSeconds(3), ct);
            _lastDiscovery = DateTimeOffset.UtcNow;
            // Union puts freshly found addresses first, so they are tried as topology seeds before
            // older ones.
            if (found.Count > 0) _seeds = found.Union(_seeds).ToList();
       }

        if (_seeds.Count == 0) { _snapshot = Empty("none", "No Sonos speakers found on this network."); return; }

        // Ask a seed for the topology; fall back to the next one if it's asleep.
        IReadOnlyList<SonosTopologyGroup>? topology = null;
        // Iterates over a copy because seeds that fail are removed from the list inside the loop.
        foreach (var seed in _seeds.ToList())
        {
            try { topology = await sonos.GetGroupsAsync(seed, ct); break; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or SonosException)
            { _seeds.Remove(seed); }
        }
        if (topology == null) { _snapshot = Empty("none", "No Sonos speakers found on this network."); return; }

        // Topology is the truth about who exists; the seed list chases it.
        _seeds = topology.SelectMany(g => g.Members.Select(m => m.Ip)).Distinct().ToList();

        // Capabilities are per speaker and fetched once, then cached.
        foreach (var m in topology.SelectMany(g => g.Members).Where(m => !_caps.ContainsKey(m.Uuid)))
            try { _caps[m.Uuid] = await sonos.GetCapabilitiesAsync(m.Ip, ct); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }

        var all = topology.SelectMany(g => g.Members).ToList();
        // A speaker listed in more than one group keeps the address from its first appearance, so
        // duplicates don't break ToDictionary.
        _roomIps = all.GroupBy(m => m.Uuid).ToDictionary(g => g.Key, g => g.First().Ip);
        var input = ResolveInput(all);

        var groups = await Task.WhenAll(topology.Select(async g =>
        {
            // Takes the member flagged as coordinator, falling back to the first member if none is
            // flagged; it throws on a group with no members.
            var coord = g.Members.FirstOrDefault(m => m.IsCoordinator) ?? g.Members[0];

            // These calls don't depend on each other, so they run concurrently.
            var state  = sonos.GetTransportStateAsync(coord.Ip, ct);
            var uri    = sonos.GetCurrentUriAsync(coord.Ip, ct);
            var track  = sonos.GetTrackAsync(coord.Ip, ct);
            var volume = sonos.GetGroupVolumeAsync(coord.Ip, ct);
            var rooms = await Task.WhenAll(g.Members.Select(async m =>
            {
                // A speaker whose capability fetch failed has no cache entry and reads as (false,
                // false), so it shows no controls but is asked again on the next poll.
                var c = _caps.GetValueOrDefault(m.Uuid);
                return new SonosRoom(m.Uuid, m.Name, await sonos.GetVolumeAsync(m.Ip, ct), c.lineIn, c.tv);
            }));

            // Per-room volumes are awaited before the coordinator calls, so a failure anywhere
            // fails the whole refresh and the catch in ExecuteAsync keeps the old groups.
            var source = DescribeSource(await uri, all, input?.Uuid);

            var tr = await track;
            // On a line-in or TV source the track metadata says nothing useful, so the source is shown instead.
            if (source.Kind is "torrenex" or "linein" or "tv")
                tr = tr with { Title = source.Label, Artist = null, Album = null };

            return new SonosGroup(g.Id, g.CoordinatorUuid,
                string.Join(" + ", rooms.Select(r => r.Name)),
                rooms, (await state) is "PLAYING" or "TRANSITIONING",
                await volume, source, tr);
        }));

        // Only speakers with a Line-In (AudioIn) are offered as input devices.
        _snapshot = new SonosSnapshot(true, true, "ready", null, input,
            groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            all.Where(m => _caps.GetValueOrDefault(m.Uuid).lineIn)
               .Select(m => new SonosDevice(m.Uuid, m.Name)).ToList(),
            DateTimeOffset.UtcNow);
    }

    // The Line-In the jukebox is plugged into: matched by UUID, else by name (and the setting
    // updated to that speaker), else kept by its UUID while the speaker is absent.
    SonosDevice? ResolveInput(List<SonosMember> all)
    {
        var (uuid, name) = settings.SonosInput;
        var byUuid = uuid is null ? null : all.FirstOrDefault(m => m.Uuid == uuid);
        if (byUuid != null) return new(byUuid.Uuid, byUuid.Name);

        var byName = name is null ? null
            : all.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        // With no name match and no stored UUID there is no input; with a stored UUID the absent
        // speaker is still reported so the choice isn't lost while it is offline.
        if (byName == null)
            return uuid is null ? null : new(uuid, name ?? "Sonos Line-In");
        // Writes back the matched speaker so later polls match by UUID, which survives a room
        // rename.
        settings.SetSonosInput(byName.Uuid, byName.Name);
        return new(byName.Uuid, byName.Name);
    }

    // Pure: no service state needed, and uri is whatever the coordinator reports.
    public static SonosSource DescribeSource(string uri, IReadOnlyList<SonosMember> all, string? inputUuid)
    {
        // Falls back to "Sonos" when the referenced speaker is not in the current topology.
        string NameOf(string uuid) => all.FirstOrDefault(m => m.Uuid == uuid)?.Name ?? "Sonos";

        if (uri.StartsWith("x-rincon-stream:", StringComparison.Ordinal))
        {
            var roomUuid = uri["x-rincon-stream:".Length..];
            // A Line-In stream from the jukebox's own input speaker is shown as torreNex rather
            // than as a plain Line-In.
            return roomUuid == inputUuid
                ? new("torrenex", roomUuid, "torreNex")
                : new("linein",  roomUuid, "Line-In · " + NameOf(roomUuid));
        }

        if (uri.StartsWith("x-sonos-htastream:", StringComparison.Ordinal))
        {
            // Only the part before the first colon is the room UUID; for example
            // "x-sonos-htastream:ABC:spdif" gives "ABC".
            var roomUuid = uri["x-sonos-htastream:".Length..].Split(':')[0];
            return new("tv", roomUuid, "TV · " + NameOf(roomUuid));
        }

        // Any other URI, including an empty one, counts as music.
        return new("music", null, "Sonos");
    }

    // A handle that has outlived its group gets an error saying so.
    SonosGroup Group(string id) => _snapshot.Groups.FirstOrDefault(g => g.Id == id)
        ?? throw new KeyNotFoundException("That Sonos group is gone. Refreshing…");

    public Task PlayAsync(string groupId, CancellationToken ct) =>
        Command(() => sonos.PlayAsync(CoordIp(groupId), ct));

    public Task PauseAsync(string groupId, CancellationToken ct) =>
        Command(() => sonos.PauseAsync(CoordIp(groupId), ct));

    public Task NextAsync(string groupId, CancellationToken ct) =>
        Command(() => sonos.NextAsync(CoordIp(groupId), ct));

    public Task SetGroupVolumeAsync(string groupId, int v, CancellationToken ct) =>
        Command(() => sonos.SetGroupVolumeAsync(CoordIp(groupId), v, ct));

    public Task SetRoomVolumeAsync(string uuid, int v, CancellationToken ct) =>
        Command(() => sonos.SetVolumeAsync(RoomIp(uuid), v, ct));

    public Task JoinAsync(string roomUuid, string groupId, CancellationToken ct) =>
        Command(() => sonos.JoinAsync(RoomIp(roomUuid), Group(groupId).CoordinatorUuid, ct));

    public Task LeaveAsync(string roomUuid, CancellationToken ct) =>
        Command(() => sonos.LeaveAsync(RoomIp(roomUuid), ct));

    // Source is set on the coordinator and started at once.
    public Task SetSourceAsync(string groupId, string kind, string? deviceUuid, CancellationToken ct) =>
        Command(async () =>
        {
            var group = Group(groupId);
            // The torrenex case uses the input from the last snapshot, so it fails until a poll has
            // resolved the setting.
            var uri = kind switch
            {
                "torrenex" => _snapshot.Input?.Uuid is { } inputUuid ? SonosClient.LineInUri(inputUuid)
                                                                    : throw new InvalidOperationException(
                                                                          "Choose which Sonos device the jukebox is plugged into (Settings → Sonos)."),
                "linein"  => SonosClient.LineInUri(deviceUuid ?? throw new ArgumentException("Pick a Line-In.")),
                "tv"      => SonosClient.TvUri(deviceUuid ?? throw new ArgumentException("Pick a TV.")),
                "music"   => SonosClient.QueueUri(group.CoordinatorUuid),
                _         => throw new ArgumentException("Unknown source.")
            };

            // Looked up again after Group so a vanished coordinator address fails before anything
            // is sent.
            var coord = CoordIp(groupId);
            await sonos.SetSourceAsync(coord, uri, ct);
            // Play follows the source change so switching inputs starts sound without a second
            // command.
            await sonos.PlayAsync(coord, ct);
        });

    async Task Command(Func<Task> action)
    {
        await action();
        // Runs only when the action succeeds; an exception skips the early refresh and reaches the
        // caller.
        Poke();
    }

    // The coordinator's address, looked up by its room UUID.
    string CoordIp(string groupId) => RoomIp(Group(groupId).CoordinatorUuid);

    string RoomIp(string uuid)
    {
        // Addresses come from the last successful refresh; a room missing from it gets an error
        // rather than a stale address.
        if (!_roomIps.TryGetValue(uuid, out var ip))
            throw new KeyNotFoundException("That Sonos room is gone. Refreshing…");
        return ip;
    }

    /// <summary>
    /// Enabled and Allowed are re-read here so an "off" snapshot shows which one is the cause.
    /// </summary>
    SonosSnapshot Empty(string status, string? message = null) =>
        new(settings.SonosEnabled, Allowed, status, message, null,
            Array.Empty<SonosGroup>(), Array.Empty<SonosDevice>(), DateTimeOffset.UtcNow);
}
