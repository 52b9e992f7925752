using TorreNex.Host.Catalog;
using TorreNex.Host.Panel;

namespace TorreNex.Host.Music;

/// <summary>
/// Whether Apple Music is in use on this jukebox: the per-service switch the song search, the guest
/// and the remote service lists read. Kept in app_state, so it survives a restart; off until
/// switched on.
/// </summary>
public sealed class AppleConnection(CatalogStore store)
{
    private const string Key = "apple-in-use";

    public bool InUse
    {
        get => store.GetState(Key) == "true";
        set => store.SetState(Key, value ? "true" : "false");
    }
}

public static class AppleConnectionEndpoints
{
    public sealed record ConnectionRequest(bool InUse);

    public static void MapAppleConnectionEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api/apple/connection").LocalOrScreen();
        api.MapGet("/", (AppleConnection apple, MusicProxy music) => View(apple, music));
        api.MapPut("/", (ConnectionRequest r, AppleConnection apple, MusicProxy music) =>
        {
            apple.InUse = r.InUse;
            return View(apple, music);
        });
    }

    /// <summary>The switch, and whether an Apple Music token can be had at all.</summary>
    private static object View(AppleConnection apple, MusicProxy music) =>
        new { inUse = apple.InUse, available = music.AppleAvailable };
}
