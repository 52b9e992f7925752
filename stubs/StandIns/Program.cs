// Stand-in for the outside services the jukebox talks to: starts the account service stand-in,
// the Apple Music and Spotify token stand-ins behind the CONNECT tunnel, and the Spiral panel
// (http://127.0.0.1:8088/panel/), all on loopback. When everything listens it writes ca.pem and
// then ready into STANDINS_DIR.
using System.Net;
using System.Text.Json.Serialization;
using TorreNex.StandIns;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var accountPort = config.GetValue("STANDINS_ACCOUNT_PORT", 5071);
var tunnelPort = config.GetValue("STANDINS_TUNNEL_PORT", 5072);
var spiralPort = config.GetValue("STANDINS_SPIRAL_PORT", 8088);
var dir = config["STANDINS_DIR"] is { Length: > 0 } d ? d : Directory.CreateTempSubdirectory("stand-ins.").FullName;

var (caPem, serverCert) = Certificates.Create(Tunnel.Hosts);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, accountPort);
    k.Listen(IPAddress.Loopback, spiralPort);
    // The tunnel's far end: TLS as the two hosts, on a port the system picks.
    k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(serverCert));
});
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
// Absent rather than null: Apple sends playParams only for playable songs.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
builder.Services.AddSingleton(Catalog.Load(Path.Combine(AppContext.BaseDirectory, "catalog.json")));
builder.Services.AddSingleton<Accounts>();
builder.Services.AddSingleton<VoiceRelay>();

var app = builder.Build();
app.MapAccountStandIn().RequireHost($"*:{accountPort}");
app.MapAppleStandIn().RequireHost("api.music.apple.com");
app.MapSpotifyAccountsStandIn().RequireHost("accounts.spotify.com");
var started = DateTimeOffset.UtcNow;
app.MapGet("/panel/", () => Results.Content(
    $"<!doctype html><title>Spiral</title><p>Spiral panel (stand-in), up since {started:u}.</p>", "text/html"))
    .RequireHost($"*:{spiralPort}");

Task tunnel;
try
{
    await app.StartAsync();
    var tlsPort = new Uri(app.Urls.Single(u => u.StartsWith("https:", StringComparison.Ordinal))).Port;
    tunnel = new Tunnel(tunnelPort, tlsPort, app.Logger).Start(app.Lifetime.ApplicationStopping);
}
catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException)
{
    app.Logger.LogCritical("Stand-ins couldn't listen (account {Account}, tunnel {Tunnel}, Spiral {Spiral}): {Message}",
        accountPort, tunnelPort, spiralPort, e.Message);
    return 1;
}

File.WriteAllText(Path.Combine(dir, "ca.pem"), caPem);
File.WriteAllText(Path.Combine(dir, "ready"), $"account {accountPort}\ntunnel {tunnelPort}\nspiral {spiralPort}\n");
app.Logger.LogInformation("Stand-ins ready: account http://127.0.0.1:{Account}/, tunnel 127.0.0.1:{Tunnel}, Spiral http://127.0.0.1:{Spiral}/panel/, CA {Dir}/ca.pem",
    accountPort, tunnelPort, spiralPort, dir);

await app.WaitForShutdownAsync();
await tunnel;
return 0;
