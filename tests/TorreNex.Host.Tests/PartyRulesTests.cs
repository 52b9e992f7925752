/*
 * Unit-tests PartyModeService directly over a CatalogStore in a fresh temporary database. A
 * ManualClock replaces real time, so lockouts and pass expiry move only when a test advances Now.
 * Party() builds a new service over the same store each time, so a second instance stands in for a
 * restart and shows what is persisted. The last test checks the static guard that decides which
 * method and path pairs party mode locks.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TorreNex.Host.Catalog;
using TorreNex.Host.Party;
using TorreNex.Host.Player;
using Outcome = TorreNex.Host.Party.PartyModeService.Outcome;

namespace TorreNex.Host.Tests;

public class PartyRulesTests
{
    /// <summary>
    /// The clock starts at a fixed instant and only moves when a test adds to Now.
    /// </summary>
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 12, 14, 20, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own temporary
    /// database file.
    /// </summary>
    private readonly CatalogStore _store = new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "torrenex.db"),
        null, NullLogger<CatalogStore>.Instance);

    private PartyModeService Party() =>
        new(_store, new PlayerService(_store, new FreePlan(), NullLogger<PlayerService>.Instance), _clock);

    [Fact]
    public void The_first_PIN_is_set_on_turning_on_and_kept_across_restarts()
    {
        var party = Party();
        Assert.Equal(Outcome.NeedsPin, party.TurnOn(null));
        // A PIN must be digits only: null and "12a4" both leave party mode off with NeedsPin.
        Assert.Equal(Outcome.NeedsPin, party.TurnOn("12a4"));
        Assert.Equal(Outcome.Done, party.TurnOn("1234"));

        var restarted = Party();
        // The new service reads the on state and the PIN back from the store, so both survive a
        // restart.
        Assert.True(restarted.On && restarted.HasPin);
        Assert.Equal(Outcome.WrongPin, restarted.TurnOff("4321"));
        // "12" is rejected as BadPin, while the five-digit "98765" is accepted.
        Assert.Equal(Outcome.BadPin, restarted.ChangePin("1234", "12"));
        Assert.Equal(Outcome.Done, restarted.ChangePin("1234", "98765"));
        Assert.Equal(Outcome.WrongPin, restarted.TurnOff("1234"));
        Assert.Equal(Outcome.Done, restarted.TurnOff("98765"));
        Assert.False(restarted.On);
    }

    [Fact]
    public void Five_wrong_PINs_lock_everyone_out_for_a_minute()
    {
        var party = Party();
        party.TurnOn("1234");
        // Five wrong PINs at the same instant trip the lockout.
        for (var i = 0; i < 5; i++) party.TurnOff("0000");
        // While locked out, even the right PIN gets LockedOut, here through IssuePass.
        Assert.Equal(Outcome.LockedOut, party.IssuePass("1234").Outcome);
        _clock.Now += TimeSpan.FromSeconds(61);
        // Sixty-one seconds later the lockout has ended and the right PIN works again.
        Assert.Equal(Outcome.Done, party.TurnOff("1234"));
    }

    [Fact]
    public void A_pass_lives_while_used_and_dies_with_party_mode()
    {
        var party = Party();
        // Asking for a pass while party mode is off succeeds but hands out none.
        Assert.Equal((Outcome.Done, null), party.IssuePass("1234"));
        party.TurnOn("1234");
        Assert.Equal(Outcome.WrongPin, party.IssuePass("9999").Outcome);
        var pass = party.IssuePass("1234").Pass;
        _clock.Now += TimeSpan.FromMinutes(4);
        // Checking the pass counts as using it and restarts its idle window.
        Assert.True(party.PassValid(pass));
        _clock.Now += TimeSpan.FromMinutes(4);
        // Used four minutes ago, so the window moved on; five idle minutes end it.
        Assert.True(party.PassValid(pass));
        _clock.Now += TimeSpan.FromMinutes(5);
        // Five minutes after its last use the pass has expired.
        Assert.False(party.PassValid(pass));

        var second = party.IssuePass("1234").Pass;
        // Switching off and on from the admin side drops every pass issued before.
        party.SetFromAdmin(false);
        party.SetFromAdmin(true);
        Assert.False(party.PassValid(second));
    }

    [Fact]
    public void The_guard_locks_only_the_listed_changes()
    {
        Assert.True(PartyEndpoints.IsLocked("POST", "/api/library/add"));
        // Both the method and the path are matched without regard to case, and a trailing slash is
        // ignored.
        Assert.True(PartyEndpoints.IsLocked("put", "/API/Library/Tracks/"));
        Assert.True(PartyEndpoints.IsLocked("DELETE", "/api/library/artists/12"));
        Assert.True(PartyEndpoints.IsLocked("POST", "/api/playlists/3/queue"));
        Assert.True(PartyEndpoints.IsLocked("POST", "/api/remote/admin/pairing"));
        Assert.False(PartyEndpoints.IsLocked("GET", "/api/library/history"));
        // Adding to the player queue stays open to guests under party mode.
        Assert.False(PartyEndpoints.IsLocked("POST", "/api/player/add"));
        // A path longer than a listed one is not locked.
        Assert.False(PartyEndpoints.IsLocked("POST", "/api/library/tracks/delete/extra"));
        // Only the remote admin paths are locked, not other /api/remote ones.
        Assert.False(PartyEndpoints.IsLocked("DELETE", "/api/remote/devices"));
    }
}
