/*
 * Checks the Sonos parsing and description helpers directly, with no network involved. SonosClient
 * turns zone group state XML into groups and DIDL-Lite metadata into tracks, and
 * SonosService.DescribeSource says where a group's sound comes from based on its transport URI.
 */
using TorreNex.Host.Sonos;

namespace TorreNex.Host.Tests;

public class SonosRulesTests
{
    [Fact]
    public void Zone_state_gives_groups_coordinator_first_without_hidden_members()
    {
        var groups = SonosClient.ParseZoneGroupState("""
            <ZoneGroupState><ZoneGroups>
              <ZoneGroup Coordinator="RINCON_B" ID="RINCON_B:1">
                <ZoneGroupMember UUID="RINCON_A" ZoneName="Bar" Location="http://192.168.1.20:1400/xml/device_description.xml"/>
                <ZoneGroupMember UUID="RINCON_B" ZoneName="Patio" Location="http://192.168.1.21:1400/xml/device_description.xml"/>
                <ZoneGroupMember UUID="RINCON_S" ZoneName="Sub" Invisible="1" Location="http://192.168.1.22:1400/x"/>
              </ZoneGroup>
              <ZoneGroup Coordinator="RINCON_X" ID="RINCON_X:2">
                <ZoneGroupMember UUID="RINCON_X" ZoneName="Ghost" Invisible="1" Location="http://192.168.1.23:1400/x"/>
              </ZoneGroup>
            </ZoneGroups></ZoneGroupState>
            """);
        // Only one group is kept: the second group holds nothing but an invisible member and is
        // dropped, and the invisible member of the first is left out.
        var group = Assert.Single(groups);
        Assert.Equal("RINCON_B:1", group.Id);
        // The coordinator is listed first although the XML gives it second, and each member's Ip
        // is the host part of its Location URL.
        Assert.Equal([("RINCON_B", "192.168.1.21", true), ("RINCON_A", "192.168.1.20", false)],
            group.Members.Select(m => (m.Uuid, m.Ip, m.IsCoordinator)));
        // Blank input yields no groups rather than an error.
        Assert.Empty(SonosClient.ParseZoneGroupState(" "));

        var track = SonosClient.ParseDidl("""
            <DIDL-Lite xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:upnp="urn:schemas-upnp-org:metadata-1-0/upnp/">
              <item><dc:title>Dreams</dc:title><dc:creator>Fleetwood Mac</dc:creator><upnp:albumArtURI>/getaa?u=x</upnp:albumArtURI></item>
            </DIDL-Lite>
            """, "192.168.1.21");
        // A relative album art path is made absolute on the given host at port 1400, and with no
        // album element the album stays null.
        Assert.Equal(new SonosTrack("Dreams", "Fleetwood Mac", null!, "http://192.168.1.21:1400/getaa?u=x"), track);
        // Input that is not XML gives a track with every field null instead of throwing.
        Assert.Equal(new SonosTrack(null!, null!, null!, null!), SonosClient.ParseDidl("NOT_IMPLEMENTED", "x"));
    }

    [Fact]
    public void The_source_says_where_the_sound_comes_from()
    {
        SonosMember[] all = [new("RINCON_A", "Bar", "192.168.1.20", true), new("RINCON_B", "Patio", "192.168.1.21", false)];
        // A stream from the uuid passed as the local one reads as torreNex, while the same kind of
        // stream from another member is that member's line-in, named after its zone. A home
        // theatre stream from an unknown uuid still reports tv with a generic name, and a queue
        // URI is plain music with no uuid.
        Assert.Equal(new SonosSource("torrenex", "RINCON_A", "torreNex"), SonosService.DescribeSource("x-rincon-stream:RINCON_A", all, "RINCON_A"));
        Assert.Equal(new SonosSource("linein", "RINCON_B", "Line-In · Patio"), SonosService.DescribeSource("x-rincon-stream:RINCON_B", all, "RINCON_A"));
        Assert.Equal(new SonosSource("tv", "RINCON_Z", "TV · Sonos"), SonosService.DescribeSource("x-sonos-htastream:RINCON_Z:spdif", all, null));
        Assert.Equal(new SonosSource("music", null, "Sonos"), SonosService.DescribeSource("x-rincon-queue:RINCON_A#0", all, "RINCON_A"));
    }
}
