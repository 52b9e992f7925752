/*
 * Unit tests for the rules the music services apply. MusicProxy trims titles and scores possible
 * replacement tracks, SpotifyAuth handles failed token refreshes, and AppleTokenService mints and
 * keeps the Apple developer token or gets it from the account. Services are built by hand around a
 * ManualClock, a ScriptedHandler or a fake token API, with files in a temporary folder.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TorreNex.Host.Catalog;
using TorreNex.Host.Music;
using TorreNex.Host.Settings;

namespace TorreNex.Host.Tests;

public class MusicRulesTests
{
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 12, 14, 20, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own temporary folder and
    /// its own clock.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void A_replacement_must_be_the_same_recording()
    {
        var asked = new CatalogTrack("apple", "1", "song", "Rock & Roll (2014 Remaster)", "Led Zeppelin feat. Someone", "Led Zeppelin IV", "");
        // BaseTitle drops a parenthesised suffix and a " - …Remastered Version" tail, but keeps a
        // hyphen that sits inside a word.
        Assert.Equal("Rock & Roll", MusicProxy.BaseTitle(asked.Title));
        Assert.Equal("Song", MusicProxy.BaseTitle("Song - 2011 Remastered Version"));
        Assert.Equal("Semi-Charmed Life", MusicProxy.BaseTitle("Semi-Charmed Life"));

        // The scores shown here come from these cases. A match that differs only in "and" for "&",
        // in the "feat." artist and in a deluxe album scores 3. An exact title, lead artist and
        // album score 4. A misspelt artist, a Live version or a different title all score 0.
        Assert.Equal(3, MusicProxy.MatchScore(asked, "Rock and Roll", "Led Zeppelin", "Led Zeppelin IV (Deluxe)"));
        Assert.Equal(4, MusicProxy.MatchScore(asked, "Rock & Roll (2014 Remaster)", "Led Zeppelin", "Led Zeppelin IV"));
        Assert.Equal(0, MusicProxy.MatchScore(asked, "Rock and Roll", "Lez Zeppelin", null));
        Assert.Equal(0, MusicProxy.MatchScore(asked, "Rock and Roll (Live)", "Led Zeppelin", null));
        Assert.Equal(0, MusicProxy.MatchScore(asked, "Black Dog", "Led Zeppelin", "Led Zeppelin IV"));
        // Titles and artists in another script are compared by their own letters.
        var yoru = new CatalogTrack("apple", "2", "song", "夜に駆ける", "YOASOBI", "THE BOOK", "");
        Assert.Equal(0, MusicProxy.MatchScore(yoru, "群青", "YOASOBI", "THE BOOK"));
        Assert.Equal(4, MusicProxy.MatchScore(yoru with { Artist = "ヨアソビ" }, "夜に駆ける", "ヨアソビ", "THE BOOK"));
    }

    /// <summary>
    /// Builds SpotifyAuth with settings and a token file in the temporary folder, a fixed client
    /// id, the scripted HTTP handler and the manual clock.
    /// </summary>
    private SpotifyAuth Spotify(ScriptedHandler handler) =>
        new(new HostSettings(Path.Combine(_dir, "settings.json"), null, NullLogger<HostSettings>.Instance),
            Options.Create(new ServiceClientOptions { SpotifyClientId = "0123456789abcdef0123456789abcdef" }), new HttpClient(handler),
            NullLogger<SpotifyAuth>.Instance, Path.Combine(_dir, "spotify.bin"), _clock, () => true);

    [Fact]
    public async Task A_refused_spotify_refresh_keeps_a_live_token_and_a_refused_grant_ends_the_sign_in()
    {
        var handler = new ScriptedHandler(
            () => ScriptedHandler.Json(HttpStatusCode.InternalServerError, "{}"),
            () => ScriptedHandler.Json(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}"""));
        var spotify = Spotify(handler);
        // The token is saved to last 3600 s. At 59 minutes the call tries a refresh, gets the 500
        // and still returns the live token. At 59 minutes 30 seconds it tries again, gets
        // invalid_grant and returns null even though 30 s remain. The two logged requests and
        // Connected being false confirm this.
        spotify.Save("first", "refresh-1", 3600);
        _clock.Now += TimeSpan.FromMinutes(59);
        Assert.Equal("first", (await spotify.GetAccessTokenAsync())?.Token);
        _clock.Now += TimeSpan.FromSeconds(30);
        Assert.Null(await spotify.GetAccessTokenAsync());
        Assert.Equal(2, handler.Requests.Count);
        Assert.False(spotify.Connected);
    }

    /// <summary>
    /// A fake token API that counts its fetches and numbers its tokens "minted-1", "minted-2" and
    /// so on. When a failure is given, every fetch returns a faulted task instead.
    /// </summary>
    private sealed class AccountTokens(bool signedIn, Exception? failure = null) : IAppleTokenApi
    {
        public bool SignedIn => signedIn;
        public int Fetches { get; private set; }
        public Task<(string Token, DateTimeOffset Expires)> FetchAsync(CancellationToken ct)
        {
            Fetches++;
            return failure is null ? Task.FromResult(("minted-" + Fetches, DateTimeOffset.UtcNow.AddHours(12))) : Task.FromException<(string, DateTimeOffset)>(failure);
        }
    }

    private AppleTokenService Apple(IAppleTokenApi api, AppleOptions? options = null) =>
        new(Options.Create(options ?? new AppleOptions()), api, NullLogger<AppleTokenService>.Instance, _clock);

    [Fact]
    public async Task A_local_key_mints_an_ES256_token_kept_until_near_expiry()
    {
        // A P-256 key is written as PKCS#8 PEM, the form the service reads from PrivateKeyPath.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var path = Path.Combine(_dir, "AuthKey.p8");
        File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        var account = new AccountTokens(signedIn: false);
        var apple = Apple(account, new AppleOptions { TeamId = "TEAM123", KeyId = "KEY456", PrivateKeyPath = path });
        Assert.True(apple.Available);

        var token = await apple.GetDeveloperTokenAsync(default);
        var parts = token.Split('.');
        var header = JsonNode.Parse(Convert.FromBase64String(Pad(parts[0])))!;
        var claims = JsonNode.Parse(Convert.FromBase64String(Pad(parts[1])))!;
        Assert.Equal(("ES256", "KEY456"), (header["alg"]!.GetValue<string>(), header["kid"]!.GetValue<string>()));
        Assert.Equal("TEAM123", claims["iss"]!.GetValue<string>());
        Assert.Equal(_clock.Now.ToUnixTimeSeconds(), claims["iat"]!.GetValue<long>());
        // The token's lifetime is 12 * 3600 = 43,200 s, counted from iat, which equals the manual
        // clock's time.
        Assert.Equal(12 * 3600, claims["exp"]!.GetValue<long>() - claims["iat"]!.GetValue<long>());
        // ECDsa.VerifyData defaults to the r||s signature format, which is the one ES256 tokens
        // use, so a true result proves the token was signed with the file's key.
        Assert.True(key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
            Convert.FromBase64String(Pad(parts[2])), HashAlgorithmName.SHA256));

        // Expiry falls at 720 minutes. At 660 minutes the cached token is still returned, and at
        // 716 minutes, four minutes before expiry, a new one is minted. The account is never
        // asked, because a local key is used.
        _clock.Now += TimeSpan.FromHours(11);
        Assert.Equal(token, await apple.GetDeveloperTokenAsync(default));
        _clock.Now += TimeSpan.FromMinutes(56);
        Assert.NotEqual(token, await apple.GetDeveloperTokenAsync(default));
        Assert.Equal(0, account.Fetches);
    }

    [Fact]
    public async Task Without_a_key_the_account_mints_it_or_the_reason_is_told()
    {
        var account = new AccountTokens(signedIn: true);
        var apple = Apple(account);
        // Without a key, a signed-in account supplies the token. The second call returns the same
        // "minted-1", so a fetched token is kept and not fetched again.
        Assert.Equal("minted-1", await apple.GetDeveloperTokenAsync(default));
        Assert.Equal("minted-1", await apple.GetDeveloperTokenAsync(default));

        // A signed-out account makes the service unavailable. Both that case and a failing fetch
        // surface as AppleTokenUnavailableException.
        var signedOut = Apple(new AccountTokens(signedIn: false));
        Assert.False(signedOut.Available);
        await Assert.ThrowsAsync<AppleTokenUnavailableException>(() => signedOut.GetDeveloperTokenAsync(default));
        var offline = Apple(new AccountTokens(signedIn: true, new HttpRequestException("offline")));
        await Assert.ThrowsAsync<AppleTokenUnavailableException>(() => offline.GetDeveloperTokenAsync(default));
    }

    /// <summary>
    /// Turns base64url back into padded base64. For example, a 10-character part gets (4 - 10 % 4)
    /// % 4 = 2 '=' signs, and an 8-character part gets none.
    /// </summary>
    private static string Pad(string s) => s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4);
}
