using System.IO;
using System.Net;
using TorreNex.Host.Account;
using TorreNex.Host.Catalog;
using TorreNex.Host.Dev;
using TorreNex.Host.Guest;
using TorreNex.Host.Install;
using TorreNex.Host.Music;
using TorreNex.Host.Party;
using TorreNex.Host.Player;
using TorreNex.Host.Remote;
using TorreNex.Host.Settings;
using TorreNex.Host.Sonos;
using TorreNex.Host.Spiral;
using TorreNex.Host.Panel;
using TorreNex.Host.Voice;
using Velopack;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
namespace TorreNex.Host;

class Program
{
    static void Main(string[] args)
    {
        // Velopack installer handoff: register / unregister start-with-Windows on install and uninstall.
        VelopackApp.Build().OnAfterInstallFastCallback(_ => StartWithWindows.Set(true)).OnBeforeUninstallFastCallback(_ => StartWithWindows.Set(false)).Run();
        var builder = WebApplication.CreateBuilder(args);
        // Local settings, not checked in. Read in this order: the folder beside the exe, then
        // %LOCALAPPDATA%\torreNex2\.
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.Local.json"), optional: true);
        // Registered after the exe-folder file, so on a key found in both files the %LOCALAPPDATA%
        // value wins.
        builder.Configuration.AddJsonFile(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "torreNex2", "appsettings.Local.json"), optional: true);
        // A relative Apple private key path is resolved against the exe's folder.
        var applePrivateKeyPath = builder.Configuration["Apple:PrivateKeyPath"];
        // Empty or missing stays as is; only a relative path is rewritten, so the key resolves the
        // same whatever the working directory is.
        if (applePrivateKeyPath is { Length: > 0 } && !Path.IsPathRooted(applePrivateKeyPath))
            builder.Configuration["Apple:PrivateKeyPath"] = Path.Combine(AppContext.BaseDirectory, applePrivateKeyPath);
        // No V1 database configured: use V1's default per-user location when the file is there.
        if (string.IsNullOrEmpty(builder.Configuration["V1:DatabasePath"]))
        {
            var v1DefaultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalveVia LLC", "TorreNex", "torreNexDatabase.db");
            // Only set when the file exists, so a PC that never had V1 keeps V1:DatabasePath empty
            // for CatalogStore and HostSettings.
            if (File.Exists(v1DefaultPath))
                builder.Configuration["V1:DatabasePath"] = v1DefaultPath;
        }
        // Changing a port takes effect on next launch (Kestrel's bindings are fixed at startup).
        int kioskPort = builder.Configuration.GetValue<int>("Kiosk:Port", 5080);
        int guestPort = builder.Configuration.GetValue<int>("Guest:Port", 7575);
        bool openTv = args.Contains("--tv");
        // Opens the kiosk window automatically when the server comes up, unless launched with
        // "--no-window". Dev defaults off.
        bool openKiosk = !args.Contains("--no-window")
            && builder.Configuration.GetValue("Kiosk:OpenOnStart", !builder.Environment.IsDevelopment());
        // Single instance per kiosk port: a second launch refuses instead of racing the first.
        using var singleInstance = new Mutex(true, $"Local\\torreNex2.Host.{kioskPort}", out var firstInstance);
        if (!firstInstance)
        {
            if (builder.Environment.IsDevelopment())
                Console.WriteLine("torreNex is already running on this PC (the installed copy?). Quit it first: Settings → torreNex app → Quit torreNex.");
            else
                KioskLauncher.Open(kioskPort, openTv);
            return;
        }

        if (!builder.Environment.IsDevelopment())
            // Release builds log to a file.
            builder.Logging.AddProvider(new FileLoggerProvider());

        // The Kiosk port stays loopback-only. Guest:Port is the phone port, bound on EVERY interface so
        // devices on the venue wifi reach it.
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, kioskPort);
            k.Listen(IPAddress.Any, guestPort);
        });

        builder.Services.Configure<AppleOptions>(builder.Configuration.GetSection("Apple"));
        builder.Services.Configure<ServiceClientOptions>(builder.Configuration.GetSection("Clients"));
        builder.Services.AddSingleton<IAppleTokenApi, TorreNexAppleTokenApi>();
        builder.Services.AddSingleton<AppleTokenService>(sp => new AppleTokenService(
            sp.GetRequiredService<IOptions<AppleOptions>>(),
            sp.GetRequiredService<IAppleTokenApi>(),
            sp.GetRequiredService<ILogger<AppleTokenService>>()));
        builder.Services.AddSingleton<SpotifyAuth>(sp => new SpotifyAuth(
            sp.GetRequiredService<HostSettings>(),
            sp.GetRequiredService<IOptions<ServiceClientOptions>>(),
            new HttpClient { Timeout = TimeSpan.FromSeconds(15) },
            sp.GetRequiredService<ILogger<SpotifyAuth>>(),
            accountSignedIn: () => sp.GetRequiredService<TorreNex.Host.Account.AccountService>().GetStatus().SignedIn));
        builder.Services.AddSingleton<MusicProxy>(sp => new MusicProxy(
            // Pooled connections are recycled so a dead connection doesn't linger.
            new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) })
                { Timeout = TimeSpan.FromSeconds(15) },
            sp.GetRequiredService<AppleTokenService>(),
            sp.GetRequiredService<SpotifyAuth>(),
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<ILogger<MusicProxy>>()));

        builder.Services.Configure<TorreNexApiOptions>(builder.Configuration.GetSection("TorreNexApi"));
        builder.Services.AddSingleton<TorreNexApiClient>(sp =>
        {
            // Its own pool, with pooled connections recycled.
            var account = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) };
            // BaseUrl must be an absolute URI; a missing TorreNexApi:BaseUrl throws here when the
            // client is first resolved, not at startup.
            return new TorreNexApiClient(new HttpClient(account)
            {
                BaseAddress = new Uri(sp.GetRequiredService<IOptions<TorreNexApiOptions>>().Value.BaseUrl),
                Timeout = TimeSpan.FromSeconds(20),
            });
        });
        builder.Services.AddSingleton(new AccountStore(builder.Configuration["Account:StorePath"] ?? AccountStore.DefaultPath));
        builder.Services.AddSingleton(LicenceVerifier.FromFile(Path.Combine(AppContext.BaseDirectory, "licence-public.xml")));
        builder.Services.AddSingleton<AccountService>();

        if (builder.Environment.IsDevelopment() && builder.Configuration.GetValue("Dev:ForcePro", false))
        {
            // Development only is enforced by Environment.IsDevelopment(), and Dev:ForcePro must also be
            // switched on explicitly.
            builder.Services.AddSingleton<IEntitlements, DevProEntitlements>();
        }
        else
        {
            // Outside this Development-only branch, entitlements always come from the same
            // AccountService instance.
            builder.Services.AddSingleton<IEntitlements>(sp => sp.GetRequiredService<AccountService>());
        }

        builder.Services.AddHostedService<LicenceRefreshWorker>();

        builder.Services.AddSingleton(sp => new CatalogStore(
            builder.Configuration["Catalog:DatabasePath"] ?? CatalogStore.DefaultPath,
            builder.Configuration["V1:DatabasePath"],
            sp.GetRequiredService<ILogger<CatalogStore>>()));
        // CatalogStore, IPlayerStateStore and IPlayHistory all resolve to the one CatalogStore
        // singleton.
        builder.Services.AddSingleton<ICatalogSource>(sp => sp.GetRequiredService<CatalogStore>());
        // The store doubles as the player's persisted-state home.
        builder.Services.AddSingleton<IPlayerStateStore>(sp => sp.GetRequiredService<CatalogStore>());
        builder.Services.AddSingleton<IPlayHistory>(sp => sp.GetRequiredService<CatalogStore>());
        builder.Services.AddSingleton<PartyModeService>();
        builder.Services.AddSingleton<AppleConnection>();
        builder.Services.AddSingleton<LibraryRepair>();
        builder.Services.AddSingleton<IOnlineSongSearch, OnlineSongSearch>();
        builder.Services.AddSingleton<VoiceActions>();
        builder.Services.AddSingleton<VoiceRelayService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<VoiceRelayService>());
        builder.Services.AddSingleton<ITrackRepair>(sp => sp.GetRequiredService<LibraryRepair>());
        builder.Services.AddSingleton<PlayerService>();
        builder.Services.AddHostedService<ArtistPictureService>();
        builder.Services.AddSingleton<GuestService>();
        // Remote devices are kept in the catalog store under the "remotes" key.
        builder.Services.AddSingleton<IRemoteDeviceStore>(sp => new StateKeyStore(sp.GetRequiredService<CatalogStore>(), "remotes"));
        builder.Services.AddSingleton<RemoteService>(sp => new RemoteService(sp.GetRequiredService<IEntitlements>(), sp.GetRequiredService<IRemoteDeviceStore>()));
        builder.Services.AddSingleton(sp => new SonosClient(
            new HttpClient { Timeout = TimeSpan.FromSeconds(4) },
            sp.GetRequiredService<ILogger<SonosClient>>()));
        builder.Services.AddSingleton<SonosService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SonosService>());
        builder.Services.AddSingleton<HostSettings>(sp => new HostSettings(
            builder.Configuration["Settings:Path"] ?? HostSettings.DefaultPath,
            builder.Configuration["V1:DatabasePath"],
            sp.GetRequiredService<ILogger<HostSettings>>()));
        builder.Services.AddSingleton<TvWindowService>();
        builder.Services.AddSingleton<UpdateService>();
        // Hosted services get 5 seconds in all to stop on shutdown.
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());
        builder.Services.AddHostedService<TaskbarIdentity>();

        var app = builder.Build();
        if (openKiosk)
            // After the listeners are bound, off the startup path: the window coming up must never
            // delay guests connecting.
            app.Lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
            {
                KioskLauncher.Open(kioskPort, openTv, app.Logger);
                // Relaunched with "--reopen-tv": open the TV window as well after a short delay.
                if (!openTv && args.Contains("--reopen-tv"))
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    KioskLauncher.Open(kioskPort, tv: true, app.Logger);
                }
            }));
        // Resolving here builds the IEntitlements singleton before the first request.
        if (app.Services.GetRequiredService<IEntitlements>() is DevProEntitlements)
            // Loud so a stray Dev:ForcePro is impossible to miss in logs.
            app.Logger.LogWarning("Dev:ForcePro is on: all Pro features are unlocked on this PC (Development only).");
        // Runs before the party-mode guard and the static files, so every request passes the port
        // filter first.
        app.UseGuestPortFilter(guestPort);
        // Resolved once here so the service exists when UsePartyModeGuard first runs.
        app.Services.GetRequiredService<PartyModeService>(); // created before the first request
        app.UsePartyModeGuard();

        // Web app: the configured path, else the web folder next to the exe, else the repo's web/dist.
        var bundledWeb = Path.Combine(AppContext.BaseDirectory, "web");
        // Order: Web:DistPath, then the bundled web folder, then ../../web/dist from the content
        // root. A configured path that doesn't exist is not replaced by the others; it lands in
        // the "not built" warning.
        var webDir = builder.Configuration["Web:DistPath"]
            ?? (Directory.Exists(bundledWeb)
                ? bundledWeb
                : Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, "..", "..", "web", "dist")));
        if (Directory.Exists(webDir))
        {
            var files = new PhysicalFileProvider(webDir);
            // index.html must never be cached: a cached shell points at asset hashes the current
            // build no longer has.
            var staticOpts = new StaticFileOptions
            {
                FileProvider = files,
                OnPrepareResponse = ctx =>
                {
                    // Matched by file name only, so an index.html in any subfolder also gets
                    // no-cache.
                    if (ctx.File.Name == "index.html")
                        ctx.Context.Response.Headers.CacheControl = "no-cache";
                },
            };
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            app.UseStaticFiles(staticOpts);
            // Unmatched /api paths return 404 instead of the SPA shell, so a mistyped API call
            // doesn't get HTML back with a 200.
            app.MapFallback("/api/{**path}", () => Results.NotFound());
            app.MapFallbackToFile("index.html", staticOpts);
        }
        else
        {
            // The API endpoints below are still mapped when the web folder is missing.
            app.Logger.LogWarning("Web app not built ({Path}); the kiosk and phone pages won't load until `npm run build`.", webDir);
        }

        app.MapGet("/api/config", (IOptions<ServiceClientOptions> clients, HostSettings settings) => new
        {
            spotifyClientId = settings.SpotifyClientId ?? clients.Value.SpotifyClientId,
            spotifyClientIdSet = settings.SpotifyClientId is not null,
            tidalClientId = clients.Value.TidalClientId,
        });

        // Set or clear the Spotify client id. Same-PC only: guest devices must not be able to switch the
        // account under the host.
        app.MapPost("/api/settings/spotify-client", (SpotifyClientRequest r, HostSettings settings, SpotifyAuth spotify, Microsoft.AspNetCore.Http.HttpContext http) =>
        {
            var remote = http.Connection.RemoteIpAddress;
            // A null remote address is refused too; only a loopback caller may change the client
            // id, and a request on the guest port from this PC still counts as loopback.
            if (remote is null || !IPAddress.IsLoopback(remote))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Blank or whitespace clears the setting to null, which makes /api/config fall back to
            // the Clients:SpotifyClientId value.
            var id = string.IsNullOrWhiteSpace(r.ClientId) ? null : r.ClientId.Trim();
            if (id is not null && !HostSettings.IsValidSpotifyClientId(id))
                return Results.BadRequest(new { error = "That doesn't look like a Spotify Client ID (32 letters and numbers)." });
            // Ordinal compare, so changing only the letter case of the id counts as a different
            // client and disconnects; null to null and saving the same id keep the grant.
            if (!string.Equals(id, settings.SpotifyClientId, StringComparison.Ordinal))
            {
                // The old client id's grant must not stay around.
                spotify.Disconnect();
            }
            settings.SetSpotifyClientId(id);
            return Results.NoContent();
        });

        app.MapGet("/api/apple/developer-token", async (AppleTokenService apple, CancellationToken ct) =>
        {
            try
            {
                var token = await apple.GetDeveloperTokenAsync(ct);
                return Results.Ok(new { token });
            }
            catch (AppleTokenUnavailableException e)
            {
                // 503 with the reason, so the page can show why Apple Music is unavailable instead
                // of a bare failure.
                return Results.Json(new { error = e.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        });

        app.MapGet("/api/catalog", (ICatalogSource catalog) =>
        {
            var snapshot = catalog.Load();
            // A null snapshot is reported as 503 rather than as an empty catalog.
            return snapshot is null ? Results.Problem("Catalog unavailable.", statusCode: StatusCodes.Status503ServiceUnavailable) : Results.Ok(snapshot);
        });

        app.MapAccountEndpoints();
        app.MapPlayerEndpoints();
        app.MapLibraryEndpoints();
        app.MapSonosEndpoints();
        app.MapSpiralEndpoints();
        app.MapVoiceEndpoints();
        app.MapAppleConnectionEndpoints();
        app.MapPartyEndpoints();
        app.MapAppearanceEndpoints();
        app.MapGuestEndpoints();
        app.MapRemoteEndpoints();
        app.MapSpotifyEndpoints();
        app.MapLyricsEndpoints();
        app.MapKioskWindowEndpoints();
        app.MapTvWindowEndpoints();
        // Gets guestPort so it can tell which listener a request came in on.
        app.MapAppEndpoints(guestPort);
        app.MapPanelEndpoints();
        app.MapV1CatalogEndpoint();

        app.Run();
    }
}
