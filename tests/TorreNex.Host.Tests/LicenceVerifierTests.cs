/*
 * Checks that LicenceVerifier names the right problem for each kind of bad licence. It tests a
 * missing key, a blank token, a badly shaped token or header, and a correctly shaped RS256 token
 * signed by another key.
 */
using System.Security.Cryptography;
using System.Text;
using TorreNex.Host.Account;

namespace TorreNex.Host.Tests;

public class LicenceVerifierTests
{
    /// <summary>
    /// Encodes text as base64url without padding, which is the encoding used in each part of the
    /// token.
    /// </summary>
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void A_licence_is_refused_without_a_key_a_body_a_shape_or_the_right_signature()
    {
        // Both a null key and a key file that does not exist report NoPublicKey before the token
        // is looked at.
        Assert.Equal(LicenceProblem.NoPublicKey, new LicenceVerifier(null!).Verify("a.b.c").Problem);
        Assert.Equal(LicenceProblem.NoPublicKey, LicenceVerifier.FromFile("/nonexistent/licence-public.xml").Verify("a.b.c").Problem);

        // A public key whose private half was thrown away: nothing the test writes can pass it.
        using var rsa = RSA.Create(2048);
        var verifier = new LicenceVerifier(rsa.ToXmlString(includePrivateParameters: false));
        Assert.Equal(LicenceProblem.Missing, verifier.Verify(" ").Problem);
        Assert.Equal(LicenceProblem.Malformed, verifier.Verify("only.two").Problem);
        Assert.Equal(LicenceProblem.Malformed, verifier.Verify("a.b.c").Problem);
        // A header that names HS256 is Malformed, not BadSignature, even though all three parts
        // decode.
        Assert.Equal(LicenceProblem.Malformed, verifier.Verify(B64("""{"alg":"HS256"}""") + "." + B64("{}") + ".c2ln").Problem);

        // Signed, but by another key.
        var body = B64("""{"alg":"RS256"}""") + "." + B64("""{"plan":"pro","exp":4102444800}""");
        using var other = RSA.Create(2048);
        // The signature covers the ASCII bytes of header.payload using SHA-256 and PKCS#1 padding,
        // as RS256 requires. Only the key differs, so the result is BadSignature with no claims.
        var signature = Convert.ToBase64String(other.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var (claims, problem) = verifier.Verify(body + "." + signature);
        Assert.Equal(LicenceProblem.BadSignature, problem);
        Assert.Null(claims);
    }
}
