using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorreNex.Host.Account;

/// <summary>torreNexApi base URL from ASP.NET Core configuration.</summary>
public sealed class TorreNexApiOptions {
    /// <summary>Absolute API base URL.</summary>
    public string BaseUrl { get; set; } = "https://jukebox-api.example/";
}

/// <summary>Non-success API response carrying the HTTP status and ProblemDetails-style message.</summary>
public sealed class TorreNexApiException : Exception {
    /// <summary>HTTP status code returned by the API.</summary>
    public HttpStatusCode Status { get; }
    /// <inheritdoc/>
    public TorreNexApiException(HttpStatusCode status, string message) : base(message) { Status = status; }
}

/// <summary>Tokens returned by login-code verification and token refresh.</summary>
public sealed record TokenResponse(string AccessToken, DateTimeOffset AccessExpiresUtc,
                                   string RefreshToken, DateTimeOffset RefreshExpiresUtc,
                                   long SessionId, AccountInfo Account);
