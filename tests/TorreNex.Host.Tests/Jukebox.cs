using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TorreNex.Host.Tests;

/// <summary>
/// The program as Program.cs joins it, on real loopback ports (Kiosk:Port and Guest:Port), with its
/// database and settings in a folder of its own. Settings go in as environment variables, which is
/// how Program.Main reads its ports before the host is built.
/// </summary>
internal sealed class Jukebox : IDisposable
{
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // Everything kept under LocalApplicationData (guest token, Spotify sign-in, covers, the DPAPI
        // stand-in's key) lands in a home of the test run's own.
        var home = Directory.CreateTempSubdirectory("torrenex-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // GetFolderPath answers "" for a folder that doesn't exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
    }

    private readonly WebApplicationFactory<Program> _factory;
    private readonly List<(string Name, string? Before)> _set = [];

    public HttpClient Kiosk { get; }
    public HttpClient Guest { get; }
    public int GuestPort { get; }

    /// <param name="data">A folder a previous host used, to start again on its data.</param>
    /// <param name="settings">Configuration keys ("Voice:Preview") and values.</param>
    /// <param name="stranger">Served in memory instead: its requests carry no address, like a caller
    /// that isn't this PC.</param>
    public Jukebox(string? data = null, bool stranger = false, params (string Key, string Value)[] settings)
    {
        data ??= Directory.CreateTempSubdirectory("torrenex-data").FullName;
        var kioskPort = FreePort();
        GuestPort = FreePort();
        Set("Kiosk:Port", kioskPort.ToString());
        Set("Guest:Port", GuestPort.ToString());
        Set("Catalog:DatabasePath", Path.Combine(data, "torrenex.db"));
        Set("Settings:Path", Path.Combine(data, "settings.json"));
        Set("Account:StorePath", Path.Combine(data, "account.bin"));
        foreach (var (key, value) in settings) Set(key, value);

        _factory = new WebApplicationFactory<Program>();
        if (!stranger) _factory.UseKestrel();
        try { _factory.StartServer(); }
        catch { Dispose(); throw; }
        Kiosk = stranger ? _factory.CreateClient() : new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{kioskPort}") };
        Guest = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{GuestPort}") };
    }

    public T Get<T>() where T : notnull => _factory.Services.GetRequiredService<T>();

    public async Task<JsonNode> Json(string path) =>
        JsonNode.Parse(await Kiosk.GetStringAsync(path))!;

    public Task<HttpResponseMessage> Post(string path, object? body = null) =>
        Kiosk.PostAsJsonAsync(path, body ?? new { });

    /// <summary>A song added to the library through the kiosk's own endpoint.</summary>
    public Task<HttpResponseMessage> AddSong(string id, string title, string artist, string genre = "Rock",
        string source = "apple") =>
        Post("/api/library/add", new
        {
            track = new { source, trackId = id, kind = "song", title, artist, album = "Album", artworkUrl = "https://img/" + id },
            artistName = artist, artistSourceId = "", artistImageUrl = "", genre,
        });

    /// <summary>The account service: the stand-in that stubs/with-stand-ins.sh starts.</summary>
    public static Uri AccountService => new(Environment.GetEnvironmentVariable("TorreNexApi__BaseUrl")
        ?? throw new InvalidOperationException("Run the tests through stubs/with-stand-ins.sh."));

    /// <summary>Signs in with the code the account service "sent" to its outbox.</summary>
    public async Task SignIn(string email)
    {
        (await Post("/api/account/login", new { email })).EnsureSuccessStatusCode();
        using var service = new HttpClient { BaseAddress = AccountService };
        var mail = JsonNode.Parse(await service.GetStringAsync("outbox?email=" + Uri.EscapeDataString(email)))!.AsArray();
        (await Post("/api/account/verify", new { code = mail[^1]!["code"]!.GetValue<string>() })).EnsureSuccessStatusCode();
    }

    /// <summary>Reads every 50 ms, for up to five seconds, until done; answers the last read. What
    /// the host does in the background (plays counted, repairs) lands a moment later.</summary>
    public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        for (var i = 0; i < 100 && !done(value); i++)
        {
            await Task.Delay(50);
            value = await read();
        }
        return value;
    }

    private void Set(string key, string value)
    {
        var name = key.Replace(":", "__");
        _set.Add((name, Environment.GetEnvironmentVariable(name)));
        Environment.SetEnvironmentVariable(name, value);
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Kiosk?.Dispose();
        Guest?.Dispose();
        _factory.Dispose();
        foreach (var (name, before) in _set) Environment.SetEnvironmentVariable(name, before);
    }
}
