using TorreNex.Host.Catalog;
using Velopack;

namespace TorreNex.Host.Install;

/// <summary>
/// Updates through Velopack: checks the feed (<c>Updates:Url</c>) at start and every few hours, downloads what's
/// newer, and installs it when asked, or on the next exit with AutoInstall on. Only the installed app on Windows can
/// update; elsewhere it records why not.
/// </summary>
public sealed class UpdateService(CatalogStore store, IConfiguration config, ILogger<UpdateService> log) : BackgroundService
{
    private const string AutoInstallKey = "updates-auto-install";
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    // Guards the fields below; the check and the apply run on different threads.
    private readonly Lock _gate = new();
    // One check (and download) at a time.
    private readonly SemaphoreSlim _checking = new(1, 1);
    private UpdateManager? _manager;
    private string? _managerUrl;
    private string? _available;
    private VelopackAsset? _ready;
    private DateTimeOffset? _lastCheck;
    private string? _lastError;
    private bool _applying;

    /// <summary>What the panel shows about updates.</summary>
    /// <param name="Version">The running version.</param>
    /// <param name="Installed">Whether this is the installed app (only it can update).</param>
    /// <param name="Available">The newer version the feed offers, if any.</param>
    /// <param name="Ready">Whether an update is downloaded and ready to install.</param>
    /// <param name="LastCheck">When the feed was last checked.</param>
    /// <param name="LastError">Why the last check failed or couldn't run, if it did.</param>
    /// <param name="AutoInstall">Whether a downloaded update is installed on the next exit.</param>
    public sealed record Status(
        string Version,
        bool Installed,
        string? Available,
        bool Ready,
        DateTimeOffset? LastCheck,
        string? LastError,
        bool AutoInstall);

    /// <summary>The update state right now.</summary>
    public Status Current
    {
        get
        {
            var autoInstall = AutoInstall;
            lock (_gate)
            {
                return new Status(AppInfo.Version, Installed, _available, _ready != null, _lastCheck, _lastError, autoInstall);
            }
        }
    }

    /// <summary>Whether a downloaded update is installed when torreNex next exits. Kept across restarts.</summary>
    public bool AutoInstall
    {
        get => store.GetState(AutoInstallKey) == "true";
        set => store.SetState(AutoInstallKey, value ? "true" : "false");
    }

    // Velopack installs and updates the app on Windows only here.
    private static bool Installed => OperatingSystem.IsWindows() && AppInfo.Installed;

    /// <summary>
    /// Checks the feed and downloads a newer version. When it can't (not installed, no feed, the feed failing) it
    /// records why in LastError rather than throwing.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct)
    {
        if (!Installed)
        {
            Record("Updates work in the installed app only.");
            return;
        }
        var url = config["Updates:Url"];
        if (string.IsNullOrWhiteSpace(url))
        {
            Record("No update feed is set (Updates:Url).");
            return;
        }

        await _checking.WaitAsync(ct);
        try
        {
            var manager = Manager(url);
            // Something downloaded on an earlier run is still ready, even if the feed can't be reached now.
            lock (_gate) _ready ??= manager.UpdatePendingRestart;

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                lock (_gate)
                {
                    _available = null;
                    _ready = manager.UpdatePendingRestart;
                    _lastCheck = DateTimeOffset.Now;
                    _lastError = null;
                }
                return;
            }

            var target = update.TargetFullRelease;
            lock (_gate) _available = target.Version.ToString();
            log.LogInformation("Update {Version} found; downloading it.", target.Version);
            await manager.DownloadUpdatesAsync(update, null, ct);
            lock (_gate)
            {
                _ready = target;
                _lastCheck = DateTimeOffset.Now;
                _lastError = null;
            }
            log.LogInformation("Update {Version} is downloaded and ready to install.", target.Version);
        }
        // The feed unreachable, a bad download, another update in progress: all recorded for the panel, and
        // tried again on the next check. Only the caller's cancellation goes through.
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            log.LogWarning(e, "Couldn't check for updates.");
            lock (_gate)
            {
                _lastCheck = DateTimeOffset.Now;
                _lastError = $"Couldn't check for updates: {e.Message}";
            }
        }
        finally
        {
            _checking.Release();
        }
    }

    /// <summary>
    /// Installs the downloaded update and restarts torreNex, a moment from now so the caller's reply gets out.
    /// False when no update is ready.
    /// </summary>
    public bool Apply()
    {
        UpdateManager manager;
        VelopackAsset ready;
        lock (_gate)
        {
            if (_manager is null || _ready is null || _applying)
            {
                return false;
            }
            (manager, ready, _applying) = (_manager, _ready, true);
        }

        // The Edge windows are closed so the new version opens fresh ones; the TV comes back if it was up.
        var tvOpen = Displays.FindEdgeWindow(KioskLauncher.PlayerWindow) != 0;
        string[] restartArgs = tvOpen ? ["--reopen-tv"] : [];
        log.LogInformation("Installing update {Version} and restarting.", ready.Version);

        _ = Task.Delay(500).ContinueWith(_ =>
        {
            foreach (var name in new[] { KioskLauncher.PlayerWindow, KioskLauncher.KioskWindow })
            {
                var window = Displays.FindEdgeWindow(name);
                if (window != 0) Displays.Close(window);
            }
            try
            {
                // Exits this process; Velopack's updater installs and starts the new version.
                manager.ApplyUpdatesAndRestart(ready, restartArgs);
            }
            catch (Exception e)
            {
                log.LogWarning(e, "Couldn't install update {Version}.", ready.Version);
                lock (_gate)
                {
                    _applying = false;
                    _lastError = $"Couldn't install the update: {e.Message}";
                }
            }
        }, TaskScheduler.Default);
        return true;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop body runs once before the first wait, so the check happens at start.
        using var timer = new PeriodicTimer(CheckEvery);
        try
        {
            do
            {
                await CheckAsync(stoppingToken);
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>With AutoInstall on, hands a downloaded update to Velopack's updater, which installs it once this process has exited.</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);

        UpdateManager? manager;
        VelopackAsset? ready;
        lock (_gate)
        {
            // Apply() is already restarting into it.
            if (_applying) return;
            (manager, ready) = (_manager, _ready);
        }
        if (manager is null || ready is null || !AutoInstall)
        {
            return;
        }
        try
        {
            // Quietly, and without starting it again: the user (or Windows) is closing torreNex.
            manager.WaitExitThenApplyUpdates(ready, silent: true, restart: false);
            log.LogInformation("Update {Version} will be installed once torreNex has exited.", ready.Version);
        }
        // Shutting down must go on whatever the updater says.
        catch (Exception e)
        {
            log.LogWarning(e, "Couldn't hand update {Version} to the updater.", ready.Version);
        }
    }

    /// <summary>The manager for the feed, made again if the feed setting changed.</summary>
    private UpdateManager Manager(string url)
    {
        lock (_gate)
        {
            if (_manager is null || _managerUrl != url)
            {
                (_manager, _managerUrl) = (new UpdateManager(url), url);
            }
            return _manager;
        }
    }

    /// <summary>Records why no check could run.</summary>
    private void Record(string reason)
    {
        lock (_gate) _lastError = reason;
    }
}
