using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TorreNex.Host.Panel;

/// <summary>
/// Artist cover pictures uploaded from the panel, stored on this PC under
/// %LOCALAPPDATA%\torreNex2\covers and named by their SHA-256, so the same picture is kept once.
/// </summary>
public static partial class CoverImages
{
    private const int MaxBytes = 5 * 1024 * 1024;

    private static readonly Dictionary<string, string> Extensions = new()
    {
        ["image/jpeg"] = ".jpg", ["image/png"] = ".png", ["image/webp"] = ".webp", ["image/gif"] = ".gif",
    };

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torreNex2", "covers");

    // Only names this class stored resolve: the hash and one of the extensions above.
    [GeneratedRegex(@"^[0-9a-f]{64}\.(jpg|png|webp|gif)$")]
    private static partial Regex StoredName();

    /// <summary>The upload goes on the panel's guarded group; the pictures are served from the app
    /// itself, since guests' pages show them too.</summary>
    public static void MapCoverImages(WebApplication app, RouteGroupBuilder api)
    {
        api.MapPost("/library/covers", async (HttpRequest req, CancellationToken ct) =>
        {
            var type = req.ContentType?.Split(';')[0].Trim().ToLowerInvariant();
            if (type is null || !Extensions.TryGetValue(type, out var extension))
                return Results.BadRequest(new { error = "A cover picture must be a JPEG, PNG, WebP or GIF image." });

            // Read at most one byte past the limit, so an oversized upload is refused without
            // holding all of it.
            var buffer = new byte[MaxBytes + 1];
            var length = 0;
            int read;
            while (length < buffer.Length && (read = await req.Body.ReadAsync(buffer.AsMemory(length), ct)) > 0)
                length += read;
            if (length == 0 || length > MaxBytes)
                return Results.BadRequest(new { error = "A cover picture must be under 5 MB." });

            var bytes = buffer.AsSpan(0, length);
            var name = Convert.ToHexStringLower(SHA256.HashData(bytes)) + extension;
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, name);
            if (!File.Exists(path)) await File.WriteAllBytesAsync(path, bytes.ToArray(), ct);
            return Results.Ok(new { url = "/media/covers/" + name });
        });

        app.MapGet("/media/covers/{file}", (string file) =>
        {
            var path = Path.Combine(Folder, file);
            if (!StoredName().IsMatch(file) || !File.Exists(path)) return Results.NotFound();
            var type = Extensions.First(e => file.EndsWith(e.Value, StringComparison.Ordinal)).Key;
            return Results.File(path, type);
        });
    }
}
