/*
 * Checks a three-part, dot-separated licence string. Each part is base64url-decoded, and the
 * header must declare RS256. An RSA SHA-256 PKCS#1 signature over the first two parts is verified
 * against an XML public key. Only then is the payload deserialized into LicenceClaims and its
 * issued-at and expiry times checked against the injected clock. Every failure before the
 * signature check returns null claims. Time failures return the claims alongside the problem.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorreNex.Host.Account;

/// <summary>
/// The claims inside a licence. Decoded only after the signature checks out.
/// </summary>
public sealed record LicenceClaims
{
	[JsonPropertyName("sub")] public string Sub { get; init; } = "";
	[JsonPropertyName("email")] public string Email { get; init; } = "";
	/// <summary>
	/// Missing JSON properties keep these defaults, so a payload without "plan" decodes as "free".
	/// </summary>
	[JsonPropertyName("plan")] public string Plan { get; init; } = "free";
	[JsonPropertyName("status")] public string Status { get; init; } = "none";
	[JsonPropertyName("periodEnd")] public long? PeriodEnd { get; init; }
	[JsonPropertyName("cancelAtPeriodEnd")] public bool CancelAtPeriodEnd { get; init; }
	[JsonPropertyName("iat")] public long IssuedAt { get; init; }
	[JsonPropertyName("exp")] public long ExpiresAt { get; init; }

	/// <summary>
	/// This is an exact, case-sensitive comparison, so "Pro" does not count.
	/// </summary>
	public bool IsPro => Plan == "pro";
	public DateTimeOffset ExpiresUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);
	public DateTimeOffset? PeriodEndUtc => PeriodEnd is { } p ? DateTimeOffset.FromUnixTimeSeconds(p) : null;
}

/// <summary>
/// Verifies torreNex licences: RS256 JWTs signed by the account service, checked against its
/// public key.
/// </summary>
public sealed class LicenceVerifier
{
	static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
	readonly string _publicKeyXml;
	readonly TimeProvider _time;

	public LicenceVerifier(string publicKeyXml, TimeProvider time = null)
	{
		_publicKeyXml = publicKeyXml;
		// The clock can be injected so that tests can pin "now".
		_time = time ?? TimeProvider.System;
	}

	/// <summary>Loads the public key from a file. Returns a verifier with no key when the file is
	/// absent, so every licence then reports <see cref="LicenceProblem.NoPublicKey"/>.</summary>
	public static LicenceVerifier FromFile(string path)
		=> new(File.Exists(path) ? File.ReadAllText(path) : null);

	public bool HasPublicKey => !string.IsNullOrWhiteSpace(_publicKeyXml);

	public (LicenceClaims Claims, LicenceProblem Problem) Verify(string licence)
	{
		if (!HasPublicKey)
			return (null, LicenceProblem.NoPublicKey);
		if (string.IsNullOrWhiteSpace(licence))
			return (null, LicenceProblem.Missing);

		var parts = licence.Split('.');
		if (parts.Length != 3)
			return (null, LicenceProblem.Malformed);

		byte[] header, payload, signature;
		try
		{
			header = Base64UrlDecode(parts[0]);
			payload = Base64UrlDecode(parts[1]);
			signature = Base64UrlDecode(parts[2]);
		}
		catch (FormatException)
		{
			return (null, LicenceProblem.Malformed);
		}

		try
		{
			using var headerDoc = JsonDocument.Parse(header);
			// A missing "alg" property raises KeyNotFoundException, and a non-object root or
			// non-string value raises InvalidOperationException. Both are caught below as
			// Malformed.
			if (headerDoc.RootElement.GetProperty("alg").GetString() != "RS256")
				return (null, LicenceProblem.Malformed);
		}
		catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
		{
			return (null, LicenceProblem.Malformed);
		}

		using (var rsa = RSA.Create())
		{
			// A malformed key string throws here rather than producing a LicenceProblem.
			rsa.FromXmlString(_publicKeyXml);
			// The signature covers the original encoded text of the header and payload, not their
			// decoded bytes.
			var data = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
			if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
				return (null, LicenceProblem.BadSignature);
		}

		LicenceClaims claims;
		try
		{
			claims = JsonSerializer.Deserialize<LicenceClaims>(payload);
		}
		catch (JsonException)
		{
			return (null, LicenceProblem.Malformed);
		}

		if (claims is null)
			return (null, LicenceProblem.Malformed);

		var now = _time.GetUtcNow();
		// The skew applies only to issue time. An iat 3 minutes ahead passes, but 10 minutes ahead
		// is NotYetValid.
		if (DateTimeOffset.FromUnixTimeSeconds(claims.IssuedAt) > now + ClockSkew)
			return (claims, LicenceProblem.NotYetValid);
		// Expiry has no skew, so an exp equal to now already counts as Expired.
		if (claims.ExpiresUtc <= now)
			return (claims, LicenceProblem.Expired);

		return (claims, LicenceProblem.None);
	}

	static byte[] Base64UrlDecode(string s)
	{
		s = s.Replace('-', '+').Replace('_', '/');
		// Base64url drops padding. A length of 3 gains "=", and a length of 2 gains "==". A
		// remainder of 1 can never be valid and throws FormatException, which Verify maps to
		// Malformed.
		s += (s.Length % 4) switch { 2 => "==", 3 => "=", 0 => "", _ => throw new FormatException() };
		return Convert.FromBase64String(s);
	}
}

public enum LicenceProblem
{
	None,
	Missing,
	Malformed,
	BadSignature,
	Expired,
	NotYetValid,
	NoPublicKey,
}
