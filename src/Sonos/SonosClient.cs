/*
 * Finds Sonos players by sending an SSDP multicast search from each usable IPv4 address, and
 * collects player IPs from the LOCATION headers in the replies. All control calls are SOAP POSTs
 * built by SoapAsync, which throws SonosException on a non-success HTTP status. Value then pulls
 * one element's text out of each reply. GetGroupsAsync turns the nested ZoneGroupState XML into
 * groups with the coordinator listed first. GetTrackAsync reads DIDL metadata into a track. A
 * player is grouped by pointing its transport at an x-rincon URI, and ungrouped through
 * BecomeCoordinatorOfStandaloneGroup. The only shared state is the injected HttpClient and logger.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Text;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TorreNex.Host.Sonos;

/// <summary>
/// Talks to Sonos speakers on the LAN (SSDP discovery, UPnP/SOAP control, device
/// description over HTTP on port 1400) and knows the current zone-group
/// topology — which player is the coordinator of which group.
/// </summary>
public sealed partial class SonosClient
{
    private readonly HttpClient _http;
    private readonly ILogger<SonosClient> _log;
    /// <summary>
    /// Every URL built here uses this port, and the LocationHost pattern also hard-codes 1400.
    /// </summary>
    public const int Port = 1400;
    /// <summary>
    /// Each service URN is used twice in a request: as the u: namespace in the envelope and inside
    /// the SOAPACTION header.
    /// </summary>
    private const string AvTransport = "urn:schemas-upnp-org:service:AVTransport:1";
    private const string Rendering = "urn:schemas-upnp-org:service:RenderingControl:1";
    private const string GroupRendering = "urn:schemas-upnp-org:service:GroupRenderingControl:1";
    private const string Topology = "urn:schemas-upnp-org:service:ZoneGroupTopology:1";

    public SonosClient(HttpClient http, ILogger<SonosClient> log)
    {
        _http = http;
        _log = log;
    }

    /// <summary>
    /// Actively discovers Sonos players on the LAN — a SSDP M-SEARCH multicast out every active
    /// IPv4 interface (so it works on any network), then listen and gather responses. Returns
    /// the responding IPs; never returns null (an empty list if nothing answers in time).
    /// </summary>
    public async Task<IReadOnlyList<string>> DiscoverAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Per SSDP, MX: 2 lets responders wait up to two seconds before replying, so a timeout
        // much shorter than that can miss players.
        var payload = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900"
            + "\r\nMAN: \"ssdp:discover\"\r\nMX: 2"
            + "\r\nST: urn:schemas-upnp-org:device:ZonePlayer:1\r\n\r\n");
        var target = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        var found = new HashSet<string>();
        // If no interface qualifies, no listener is created, WhenAll finishes at once and an empty
        // list comes back.
        var locals = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                        && !a.Address.ToString().StartsWith("169.254."))   // skip the APIPA link-local range
            .Select(a => a.Address)
            .ToList();

        var listeners = new List<UdpClient>();
        try
        {
            // One listener per interface so responses are attributed to the network that saw them.
            foreach (var local in locals)
            {
                UdpClient? udp = null;
                try
                {
                    // Binding to port 0 picks a free ephemeral port on that address, and unicast
                    // replies to the search arrive on this same socket.
                    udp = new UdpClient(new IPEndPoint(local, 0));
                    // This sends the multicast out through this address rather than through
                    // whichever interface the default route picks.
                    udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                    await udp.SendAsync(payload, target, ct);
                    // Send the M-SEARCH twice ~50 ms apart so a single lost multicast packet isn't silently missed.
                    await Task.Delay(50, ct);
                    await udp.SendAsync(payload, target, ct);
                    // A socket is kept only after both sends succeed. A SocketException disposes
                    // it and skips that interface; any other exception, cancellation included,
                    // disposes it and rethrows, and the finally block releases the sockets already
                    // added.
                    listeners.Add(udp);
                }
                catch (SocketException ex) { udp?.Dispose(); _log.LogDebug(ex, "SSDP send failed on {Local}", local); }
                catch { udp?.Dispose(); throw; }
            }

            // The timeout starts only after every send has finished, so the total time is the send
            // phase plus the timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            await Task.WhenAll(listeners.Select(async udp =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        // At the timeout, or when the caller cancels, this throws
                        // OperationCanceledException. It is caught below, so both end the loop
                        // quietly and the IPs found so far are returned.
                        var res = await udp.ReceiveAsync(cts.Token);
                        var text = Encoding.ASCII.GetString(res.Buffer);
                        // Keep ANY Sonos player — speakers, soundbars and displays alike.
                        if (!text.Contains("Sonos", StringComparison.OrdinalIgnoreCase)
                            && !text.Contains(":1400/")) continue;
                        var m = LocationHost().Match(text);
                        if (m.Success) lock (found) found.Add(m.Groups[1].Value);
                    }
                }
                catch (OperationCanceledException) { }
                catch (SocketException) { }
            }));
        }
        finally
        {
            foreach (var udp in listeners) udp.Dispose();
        }

        // The order comes from the HashSet and is not defined.
        return found.ToList();
    }

    /// <summary>
    /// Only a dotted numeric host on port 1400 matches; a hostname or any other port is ignored.
    /// </summary>
    [GeneratedRegex(@"LOCATION:\s*http://([\d.]+):1400/", RegexOptions.IgnoreCase)]
    private static partial Regex LocationHost();

    /// <summary>Every zone group on the LAN with its coordinator and members. Works when the player is ungrouped (one group).</summary>
    public async Task<IReadOnlyList<SonosTopologyGroup>> GetGroupsAsync(string anyPlayerIp, CancellationToken ct)
    {
        // The ZoneGroupState text is the inner XML, already unescaped by Value. A missing element
        // becomes "", which gives an empty list.
        var response = await SoapAsync(anyPlayerIp, "/ZoneGroupTopology/Control", Topology,
            "GetZoneGroupState", "", ct);
        return ParseZoneGroupState(Value(response, "ZoneGroupState") ?? "");
    }

    public static IReadOnlyList<SonosTopologyGroup> ParseZoneGroupState(string stateXml)
    {
        if (string.IsNullOrWhiteSpace(stateXml)) return Array.Empty<SonosTopologyGroup>();
        // Malformed state XML throws XmlException to the caller here, whereas ParseDidl catches
        // it.
        var doc = XDocument.Parse(stateXml);    // inner content is non-escaped XML
        var groups = new List<SonosTopologyGroup>();
        foreach (var g in doc.Descendants("ZoneGroup"))
        {
            var coordinator = (string?)g.Attribute("Coordinator") ?? "";
            // Members with Invisible="1" are dropped, as are members without a UUID or an absolute
            // Location URI. The IP is the Location's host. Sorting puts the coordinator first,
            // then names case-insensitively: coordinator "Kitchen" with "bath" and "attic" gives
            // Kitchen, attic, bath.
            var members = g.Elements("ZoneGroupMember")
                .Where(m => (string?)m.Attribute("Invisible") != "1")
                .Select(m => new SonosMember(
                    (string?)m.Attribute("UUID") ?? "",
                    (string?)m.Attribute("ZoneName") ?? "",
                    Uri.TryCreate((string?)m.Attribute("Location"), UriKind.Absolute, out var loc) ? loc.Host : "",
                    (string?)m.Attribute("UUID") == coordinator))
                .Where(m => m.Uuid.Length > 0 && m.Ip.Length > 0)
                .OrderByDescending(m => m.IsCoordinator)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A group whose members were all filtered out is skipped. A group without an ID
            // attribute takes the coordinator UUID as its ID.
            if (members.Count > 0)
                groups.Add(new SonosTopologyGroup((string?)g.Attribute("ID") ?? coordinator, coordinator, members));
        }
        return groups;
    }

    /// <summary>Whether a device supports line-in (AudioIn) and TV input (HTControl).</summary>
    public async Task<(bool lineIn, bool tv)> GetCapabilitiesAsync(string ip, CancellationToken ct)
    {
        // This is a plain substring test on the raw description, not an XML parse. HTTP errors
        // from GetStringAsync propagate.
        var xml = await _http.GetStringAsync($"http://{ip}:{Port}/xml/device_description.xml", ct);
        return (xml.Contains("service:AudioIn", StringComparison.OrdinalIgnoreCase),
                xml.Contains("service:HTControl", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string> GetTransportStateAsync(string coordinatorIp, CancellationToken ct)
    {
        var r = await SoapAsync(coordinatorIp, "/MediaRenderer/AVTransport/Control", AvTransport,
            "GetTransportInfo", "<InstanceID>0</InstanceID>", ct);
        // A missing or unparseable element becomes "" instead of throwing.
        return Value(r, "CurrentTransportState") ?? "";
    }

    public async Task<string> GetCurrentUriAsync(string coordinatorIp, CancellationToken ct)
    {
        var r = await SoapAsync(coordinatorIp, "/MediaRenderer/AVTransport/Control", AvTransport,
            "GetMediaInfo", "<InstanceID>0</InstanceID>", ct);
        return Value(r, "CurrentURI") ?? "";
    }

    /// <summary>Title/artist/album/albumArt of whatever the group is playing.</summary>
    public async Task<SonosTrack> GetTrackAsync(string coordinatorIp, CancellationToken ct)
    {
        var r = await SoapAsync(coordinatorIp, "/MediaRenderer/AVTransport/Control", AvTransport,
            "GetPositionInfo", "<InstanceID>0</InstanceID>", ct);
        return ParseDidl(Value(r, "TrackMetaData"), coordinatorIp);
    }

    public static SonosTrack ParseDidl(string? didl, string playerIp)
    {
        // "NOT_IMPLEMENTED" is treated like empty metadata and yields an all-null track.
        if (string.IsNullOrWhiteSpace(didl) || didl == "NOT_IMPLEMENTED")
            return new SonosTrack(null, null, null, null);
        // Only XmlException is caught, giving an all-null track; any other exception propagates.
        try
        {
            var doc = XDocument.Parse(didl);
            XNamespace dc = "http://purl.org/dc/elements/1.1/";
            XNamespace upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
            var art = doc.Descendants(upnp + "albumArtURI").FirstOrDefault()?.Value;
            if (art is not null && art.StartsWith('/')) art = $"http://{playerIp}:{Port}{art}";
            return new SonosTrack(
                doc.Descendants(dc + "title").FirstOrDefault()?.Value,
                doc.Descendants(dc + "creator").FirstOrDefault()?.Value,
                doc.Descendants(upnp + "album").FirstOrDefault()?.Value,
                art);
        }
        catch (System.Xml.XmlException) { return new SonosTrack(null, null, null, null); }
    }

    public async Task<int> GetVolumeAsync(string ip, CancellationToken ct)
    {
        var r = await SoapAsync(ip, "/MediaRenderer/RenderingControl/Control", Rendering,
            "GetVolume", "<InstanceID>0</InstanceID><Channel>Master</Channel>", ct);
        // A missing or non-numeric volume returns 0, which cannot be told apart from a real 0.
        return int.TryParse(Value(r, "CurrentVolume"), out var v) ? v : 0;
    }

    /// <summary>
    /// This sets one player's Master channel. The level is clamped, so 150 sends 100 and -5 sends
    /// 0.
    /// </summary>
    public Task SetVolumeAsync(string ip, int level, CancellationToken ct) => SoapAsync(ip,
        "/MediaRenderer/RenderingControl/Control", Rendering, "SetVolume",
        $"<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredVolume>{Math.Clamp(level, 0, 100)}</DesiredVolume>", ct);

    public async Task<int> GetGroupVolumeAsync(string coordinatorIp, CancellationToken ct)
    {
        var r = await SoapAsync(coordinatorIp, "/MediaRenderer/GroupRenderingControl/Control", GroupRendering,
            "GetGroupVolume", "<InstanceID>0</InstanceID>", ct);
        return int.TryParse(Value(r, "CurrentVolume"), out var v) ? v : 0;
    }

    /// <summary>
    /// This is the whole group's volume, sent to the coordinator through GroupRenderingControl and
    /// clamped to 0–100 as well.
    /// </summary>
    public Task SetGroupVolumeAsync(string coordinatorIp, int level, CancellationToken ct) => SoapAsync(coordinatorIp,
        "/MediaRenderer/GroupRenderingControl/Control", GroupRendering, "SetGroupVolume",
        $"<InstanceID>0</InstanceID><DesiredVolume>{Math.Clamp(level, 0, 100)}</DesiredVolume>", ct);

    /// <summary>
    /// Transport appends the Speed argument after InstanceID.
    /// </summary>
    public Task PlayAsync(string coordinatorIp, CancellationToken ct) =>
        Transport(coordinatorIp, "Play", "<Speed>1</Speed>", ct);

    public Task PauseAsync(string coordinatorIp, CancellationToken ct) =>
        Transport(coordinatorIp, "Pause", "", ct);

    public Task NextAsync(string coordinatorIp, CancellationToken ct) =>
        Transport(coordinatorIp, "Next", "", ct);

    /// <summary>
    /// The URI is XML-escaped, so an "&amp;" travels as "&amp;amp;". The metadata element is sent
    /// empty.
    /// </summary>
    public Task SetSourceAsync(string coordinatorIp, string uri, CancellationToken ct) => SoapAsync(coordinatorIp,
        "/MediaRenderer/AVTransport/Control", AvTransport, "SetAVTransportURI",
        $"<InstanceID>0</InstanceID><CurrentURI>{SecurityElement.Escape(uri)}</CurrentURI><CurrentURIMetaData></CurrentURIMetaData>", ct);

    /// <summary>
    /// Joining sets the member's source to "x-rincon:" plus the coordinator's UUID, so the member
    /// plays whatever that coordinator plays.
    /// </summary>
    public Task JoinAsync(string memberIp, string coordinatorUuid, CancellationToken ct) =>
        SetSourceAsync(memberIp, "x-rincon:" + coordinatorUuid, ct);

    /// <summary>
    /// This removes the member from its current group and leaves it in a group of its own.
    /// </summary>
    public Task LeaveAsync(string memberIp, CancellationToken ct) => SoapAsync(memberIp,
        "/MediaRenderer/AVTransport/Control", AvTransport, "BecomeCoordinatorOfStandaloneGroup",
        "<InstanceID>0</InstanceID>", ct);

    /// <summary>
    /// This URI and the two builders below are passed to SetSourceAsync to switch what the device
    /// plays.
    /// </summary>
    public static string LineInUri(string deviceUuid) => "x-rincon-stream:" + deviceUuid;

    public static string TvUri(string deviceUuid) => "x-sonos-htastream:" + deviceUuid + ":spdif";

    /// <summary>
    /// QueueUri appends "#0" after the coordinator UUID.
    /// </summary>
    public static string QueueUri(string coordinatorUuid) => "x-rincon-queue:" + coordinatorUuid + "#0";

    private Task Transport(string ip, string action, string extra, CancellationToken ct) =>
        SoapAsync(ip, "/MediaRenderer/AVTransport/Control", AvTransport, action, "<InstanceID>0</InstanceID>" + extra, ct);

    /// <summary>
    /// action and service are inserted without escaping, and body must already be a valid XML
    /// fragment. That is why SetSourceAsync escapes its URI.
    /// </summary>
    private async Task<string> SoapAsync(string ip, string path, string service, string action, string body, CancellationToken ct)
    {
        var envelope = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
            + $"<s:Body><u:{action} xmlns:u=\"{service}\">{body}</u:{action}></s:Body></s:Envelope>";
        using var req = new HttpRequestMessage(HttpMethod.Post, $"http://{ip}:{Port}{path}")
        {
            Content = new StringContent(envelope, Encoding.UTF8, "text/xml")
        };
        // TryAddWithoutValidation accepts the quoted value as is, for example
        // "\"urn:schemas-upnp-org:service:AVTransport:1#Play\"".
        req.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{service}#{action}\"");
        // Network failures from SendAsync propagate unchanged; only a completed request with a
        // non-success status becomes SonosException.
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
            throw new SonosException($"{action} on {ip} failed ({(int)res.StatusCode}).");
        return text;
    }

    /// <summary>
    /// This matches the first descendant by local name alone, ignoring namespaces, anywhere in the
    /// reply. It returns the element's unescaped text, or null if nothing matches or the XML is
    /// malformed.
    /// </summary>
    private static string? Value(string soapResponse, string element)
    {
        try
        {
            return XDocument.Parse(soapResponse).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == element)?.Value;
        }
        catch (System.Xml.XmlException) { return null; }
    }
}

/// <summary>Thrown when the Sonos device rejects a control request.</summary>
public sealed class SonosException(string message) : Exception(message);
