/*
 * Checks two static parsers with no host running. The port-list matcher decides whether a firewall
 * rule's port field covers a given port. The address parser accepts a bare host, a host:port pair
 * or a pasted URL, and reduces each to a host and an optional port.
 */
using TorreNex.Host.Install;
using TorreNex.Host.Spiral;

namespace TorreNex.Host.Tests;

public class ParsingRulesTests
{
    [Fact]
    public void A_firewall_rule_port_list_matches_singles_ranges_and_wildcards()
    {
        // A missing list or a lone "*", even with spaces around it, matches any port.
        Assert.True(PhoneFirewall.PortMatches(null, 7575));
        Assert.True(PhoneFirewall.PortMatches(" * ", 7575));
        // The list is split on commas with spaces allowed, and the end of a range counts as inside
        // it.
        Assert.True(PhoneFirewall.PortMatches("80, 7575", 7575));
        Assert.True(PhoneFirewall.PortMatches("7000-7575", 7575));
        // A range that starts above the port and entries that do not parse never match, so the
        // whole list fails.
        Assert.False(PhoneFirewall.PortMatches("7576-8000,abc,1-x", 7575));
    }

    [Fact]
    public void A_spiral_address_is_a_host_or_a_pasted_url()
    {
        // Blank input succeeds and yields no host and no port.
        Assert.True(SpiralEndpoints.TryParseHost("  ", out var host, out var port));
        Assert.Equal((null, null), (host, port));
        Assert.True(SpiralEndpoints.TryParseHost("192.168.1.20", out host, out port));
        Assert.Equal(("192.168.1.20", null), (host, port));
        Assert.True(SpiralEndpoints.TryParseHost("https://spiral-pc.local:9000/panel/", out host, out port));
        // The scheme and the path are dropped from a pasted URL, keeping only the host and the
        // explicit port.
        Assert.Equal(("spiral-pc.local", 9000), (host, port));
        // Loopback is this PC, kept as no host at all.
        Assert.True(SpiralEndpoints.TryParseHost("localhost:8090", out host, out port));
        Assert.Equal((null, 8090), (host, port));
        // Only web URLs are accepted: another scheme, or credentials in the URL, fails the parse.
        Assert.False(SpiralEndpoints.TryParseHost("ftp://spiral", out _, out _));
        Assert.False(SpiralEndpoints.TryParseHost("http://user:pw@spiral", out _, out _));
    }
}
