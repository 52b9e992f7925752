// Stand-in for the internet path to api.music.apple.com and accounts.spotify.com:
// a CONNECT proxy (what HTTPS_PROXY points at) that lets through only those two hosts, always to
// this program's own TLS listener on loopback, which holds a certificate for them signed by a CA
// made at start (what SSL_CERT_FILE points at). It never connects anywhere else.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TorreNex.StandIns;

/// <summary>The CONNECT proxy: each allowed tunnel is piped byte for byte to the local TLS port.</summary>
public sealed class Tunnel(int port, int tlsPort, ILogger log)
{
    /// <summary>The only hosts a tunnel is opened for, always on port 443.</summary>
    public static readonly string[] Hosts = ["api.music.apple.com", "accounts.spotify.com"];

    /// <summary>Starts listening at once, then accepts until stopped.</summary>
    public Task Start(CancellationToken stop)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return AcceptAsync(listener, stop);
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        try
        {
            while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(stop), stop);
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var buffer = new byte[8192];
            int length = 0, end;
            // The request head, up to its blank line; anything after it is already the client's TLS.
            while ((end = HeadEnd(buffer, length)) < 0)
            {
                if (length == buffer.Length) { await ReplyAsync(stream, "431 Request Header Fields Too Large", stop); return; }
                var n = await stream.ReadAsync(buffer.AsMemory(length), stop);
                if (n == 0) return;
                length += n;
            }

            var line = Encoding.ASCII.GetString(buffer, 0, end).Split("\r\n")[0].Split(' ');
            if (line is not ["CONNECT", var target, _])
            {
                await ReplyAsync(stream, "405 Method Not Allowed", stop, "Only CONNECT tunnels are served here.");
                return;
            }
            var colon = target.LastIndexOf(':');
            var host = colon > 0 ? target[..colon] : target;
            if (colon < 0 || target[(colon + 1)..] != "443" || !Hosts.Contains(host, StringComparer.OrdinalIgnoreCase))
            {
                log.LogWarning("Tunnel refused CONNECT {Target}: not a stood-in host.", target);
                await ReplyAsync(stream, "403 Forbidden", stop, $"No stand-in for {target}; only {string.Join(", ", Hosts)} on 443.");
                return;
            }

            using var upstream = new TcpClient();
            await upstream.ConnectAsync(IPAddress.Loopback, tlsPort, stop);
            var far = upstream.GetStream();
            await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray(), stop);
            if (length > end + 4) await far.WriteAsync(buffer.AsMemory(end + 4, length - end - 4), stop);
            // Either side closing ends the tunnel.
            await Task.WhenAny(stream.CopyToAsync(far, stop), far.CopyToAsync(stream, stop));
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { }
    }

    /// <summary>Where the head's closing CRLF CRLF starts, or -1 while it hasn't all arrived.</summary>
    private static int HeadEnd(byte[] buffer, int length)
        => buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);

    private static async Task ReplyAsync(NetworkStream stream, string status, CancellationToken stop, string body = "")
        => await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"), stop);
}

/// <summary>The CA and server certificate, made fresh at each start and kept only in memory.</summary>
public static class Certificates
{
    /// <summary>The CA as PEM (for SSL_CERT_FILE) and a server certificate, with its key, for the given hosts.</summary>
    public static (string CaPem, X509Certificate2 Server) Create(IEnumerable<string> hosts)
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=torreNex stand-in CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=torreNex stand-in services", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in hosts) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)(serial[0] & 0x7F | 0x01);
        using var signed = request.Create(ca, now.AddMinutes(-5), now.AddDays(29), serial);
        using var withKey = signed.CopyWithPrivateKey(key);
        // Round-tripped through PKCS#12 so TLS gets a key it can use on every platform.
        return (ca.ExportCertificatePem(), X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null));
    }
}
