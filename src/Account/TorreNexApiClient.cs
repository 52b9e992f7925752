using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TorreNex.Host.Account;

/// <summary>
/// Thin client for the torreNex account service.
/// </summary>
public sealed class TorreNexApiClient
{
	/// <summary>
	/// Web defaults give camelCase names and case-insensitive reads, so anonymous bodies serialise
	/// as email, code and so on.
	/// </summary>
	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	readonly HttpClient _http;

	/// <summary>
	/// Paths are relative, so the HttpClient must carry a base address ending in a slash or
	/// requests will not resolve.
	/// </summary>
	public TorreNexApiClient(HttpClient http) => _http = http;

	/// <summary>
	/// The via field is sent only for "sms"; any other value, including null, falls back to an
	/// email-only body.
	/// </summary>
	public Task SendLoginCodeAsync(string email, CancellationToken ct, string via = null) =>
		SendAsync<object>(HttpMethod.Post, "api/cv2/auth/login", null,
			via == "sms" ? new { email, via } : new { email }, ct);

	public Task<TokenResponse> VerifyCodeAsync(string email, string code, string deviceName, CancellationToken ct)
		=> SendAsync<TokenResponse>(HttpMethod.Post, "api/cv2/auth/verify", null,
			new { email, code, deviceName }, ct);

	public Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct)
		=> SendAsync<TokenResponse>(HttpMethod.Post, "api/cv2/auth/refresh", null,
			new { refreshToken }, ct);

	public Task LogoutAsync(string accessToken, CancellationToken ct)
		=> SendAsync<object>(HttpMethod.Post, "api/cv2/auth/logout", accessToken, null, ct);

	public Task<LicenceResponse> GetLicenceAsync(string accessToken, CancellationToken ct)
		=> SendAsync<LicenceResponse>(HttpMethod.Get, "api/cv2/licence", accessToken, null, ct);

	public Task<UrlResponse> CreateCheckoutAsync(string accessToken, string plan, CancellationToken ct)
		=> SendAsync<UrlResponse>(HttpMethod.Post, "api/cv2/billing/checkout", accessToken,
			new { plan }, ct);

	/// <summary>The billing plans on offer.</summary>
	public Task<IReadOnlyList<BillingPlan>> GetPlansAsync(string accessToken, CancellationToken ct)
		=> SendAsync<IReadOnlyList<BillingPlan>>(HttpMethod.Get, "api/cv2/billing/plans", accessToken, null, ct);

	/// <summary>A developer token for the library search, minted by the account service.</summary>
	public Task<AppleTokenResponse> GetAppleDeveloperTokenAsync(string accessToken, CancellationToken ct)
		=> SendAsync<AppleTokenResponse>(HttpMethod.Get, "api/cv2/apple/developer-token", accessToken, null, ct);

	public Task<UrlResponse> CreatePortalAsync(string accessToken, CancellationToken ct)
		=> SendAsync<UrlResponse>(HttpMethod.Post, "api/cv2/billing/portal", accessToken, null, ct);

	/// <summary>Turns voice control on or off for this jukebox.</summary>
	public Task<VoiceStatusResponse> SetVoiceJukeboxAsync(string accessToken, bool on, CancellationToken ct)
		=> SendAsync<VoiceStatusResponse>(HttpMethod.Post, "api/cv2/voice/jukebox", accessToken, new { on }, ct);

	public Task<VoiceStatusResponse> GetVoiceStatusAsync(string accessToken, CancellationToken ct)
		=> SendAsync<VoiceStatusResponse>(HttpMethod.Get, "api/cv2/voice/status", accessToken, null, ct);

	/// <summary>Waits up to the given seconds for this device's next command. Null means none arrived
	/// and the poller should simply ask again.</summary>
	public Task<VoiceCommandResponse> NextVoiceCommandAsync(string accessToken, int waitSeconds, CancellationToken ct)
		=> SendAsync<VoiceCommandResponse>(HttpMethod.Get, $"api/cv2/voice/next?wait={waitSeconds}", accessToken,
			null, ct);

	/// <summary>Hands the local result of a command back to whoever is waiting on it.</summary>
	public Task SendVoiceResultAsync(string accessToken, long id, bool ok, string say, CancellationToken ct)
		=> SendAsync<object>(HttpMethod.Post, "api/cv2/voice/result", accessToken, new { id, ok, say }, ct);

	/// <summary>Sends a command to another device on the account by kind.</summary>
	public Task<VoiceSendResponse> SendVoiceCommandAsync(string accessToken, string kind, JsonElement? args, CancellationToken ct)
		=> SendAsync<VoiceSendResponse>(HttpMethod.Post, "api/cv2/voice/command", accessToken, new { kind, args }, ct);

	/// <summary>
	/// A null bearer sends no Authorization header and a null body sends no content; the auth calls
	/// rely on both.
	/// </summary>
	async Task<T> SendAsync<T>(HttpMethod method, string path, string bearer, object body, CancellationToken ct)
	{
		using var req = new HttpRequestMessage(method, path);
		if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
		if (body is not null)
		{
			// Serialised to bytes so the content length is known up front and the charset is
			// stated explicitly below.
			req.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Json));
			req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
		}

		using var res = await _http.SendAsync(req, ct);
		// Any non-2xx status becomes a TorreNexApiException carrying the service's own message
		// when one can be read.
		if (!res.IsSuccessStatusCode)
			throw new TorreNexApiException(res.StatusCode, await ReadMessageAsync(res, ct));

		// An empty or 204 reply yields default, which is null for the reference responses;
		// NextVoiceCommandAsync uses this to mean no command arrived.
		if (res.StatusCode == System.Net.HttpStatusCode.NoContent || res.Content.Headers.ContentLength == 0)
			return default;
		return await res.Content.ReadFromJsonAsync<T>(Json, ct);
	}

	/// <summary>
	/// Prefers a "message" or "Message" string from a JSON object body; anything else falls through
	/// to a status line such as "torreNex service returned 503 Service Unavailable.".
	/// </summary>
	static async Task<string> ReadMessageAsync(HttpResponseMessage res, CancellationToken ct)
	{
		try
		{
			var text = await res.Content.ReadAsStringAsync(ct);
			using var doc = JsonDocument.Parse(text);
			if (doc.RootElement.ValueKind == JsonValueKind.Object
				&& (doc.RootElement.TryGetProperty("message", out var m)
					|| doc.RootElement.TryGetProperty("Message", out m)))
				return m.GetString() ?? res.ReasonPhrase ?? "Request failed.";
		}
		catch (JsonException) { }
		return $"torreNex service returned {(int)res.StatusCode} {res.ReasonPhrase}.";
	}
}
