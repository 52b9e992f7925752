using TorreNex.Host.Catalog;

namespace TorreNex.Host.Player;

// Which songs autoplay reaches for when the jukebox runs out of
// requests — pure, so it's tested without a player or a catalog in sight.
//
// Four kinds of evidence, weighted by when they happened and by who.
// Popularity is a decaying count of what has actually been played.  Flow
// is which artist came after which, within a sitting.  Skips count
// against a track, autoplay's skipped picks more than requested ones.
// And time of day and day of week lift or lower an artist by when it
// usually gets played.
public sealed class AutoplayBrain {

  private const double FlowConfidence = 3;  // observations before flow counts in full

  // How far back the history may look, and how fast yesterday's
  // answer stops counting for today's.
  public static readonly TimeSpan Window = TimeSpan.FromDays(365);

  private static readonly TimeSpan PopularityHalfLife = TimeSpan.FromDays(90);
  private static readonly TimeSpan SkipHalfLife = TimeSpan.FromDays(60);
  private static readonly TimeSpan FlowHalfLife = TimeSpan.FromDays(120);
  private static readonly TimeSpan SessionGap = TimeSpan.FromMinutes(45);

  // How much the when can change a song's chances either way.  The clamps
  // keep an underplayed category — next-to-nothing samples stretched over
  // a slot with little of the history in it — from vetoing songs outright.
  private const double SlotPrior = 5;
  /// <summary>
  /// Built from no data, so every weight comes out the same apart from the same-artist penalty.
  /// </summary>
  public static readonly AutoplayBrain Empty = new(null);

  private readonly TimeZoneInfo _zone;

  private readonly Dictionary<string, double> _popularity = new();
  private readonly Dictionary<string, double> _skips = new();
  private readonly Dictionary<long, Dictionary<long, double>> _flow = new();
  private readonly Dictionary<long, double> _flowMax = new();

  // Artist id → one multiplier per time of day, and per day part.
  private readonly Dictionary<long, double[]> _byTimeOfDay = new();
  private readonly Dictionary<long, double[]> _byDay = new();

  private AutoplayBrain(TimeZoneInfo? zone) => _zone = zone ?? TimeZoneInfo.Local;

  // Four parts of the day.
  internal static int TimeOfDay(DateTime local) => local.Hour switch {
    >= 5 and < 11  => 0,  // morning
    >= 11 and < 17 => 1,  // lunch
    >= 17 and < 22 => 2,  // happy hour
    _              => 3   // night
  };

  // A night belongs to the day it started: the day turns over at 5 am.
  // Friday, Saturday and Sunday get a part each; the other days share one.
  internal static int Day(DateTime local) => local.AddHours(-5).DayOfWeek switch {
    DayOfWeek.Friday   => 1,
    DayOfWeek.Saturday => 2,
    DayOfWeek.Sunday   => 3,
    _                  => 0
  };

  private static string Key(string source, string trackId) => source + ":" + trackId;

  // Guests' plays count half.
  internal static double WhoWeight(string? addedBy) =>
    addedBy is not null && addedBy.StartsWith("guest", StringComparison.Ordinal) ? 0.5 : 1;

  /// <summary>
  /// Ages at or below zero (clock skew, future rows) count in full instead of above 1.
  /// </summary>
  private static double Decay(TimeSpan age, TimeSpan halfLife) =>
    age <= TimeSpan.Zero ? 1 : Math.Pow(0.5, age / halfLife);

  public static AutoplayBrain Build(
      AutoplayData data, CatalogSnapshot catalog, DateTimeOffset now, TimeZoneInfo? zone = null) {
    var brain = new AutoplayBrain(zone);

    // source:track → artist tile.
    var tileOf = new Dictionary<string, long>();
    // A track listed under more than one artist belongs to the first one met.
    foreach (var artist in catalog.Artists)
      foreach (var track in artist.Tracks)
        tileOf.TryAdd(Key(track.Source, track.TrackId), artist.Id);

    // v1's lifetime counts of tracks it never timestamped, on a log scale
    // at half weight.
    foreach (var row in data.V1Counts ?? [])
      brain.Add(brain._popularity, Key(row.Source, row.TrackId),
        0.5 * Math.Log(1 + Math.Max(0, row.Plays)));

    PlayRow? previous = null;
    foreach (var play in data.Plays) {
      var key = Key(play.Source, play.TrackId);

      if (!play.Auto)  // the jukebox playing itself teaches the jukebox nothing
        brain.Add(brain._popularity, key,
          WhoWeight(play.AddedBy) * Decay(now - play.PlayedUtc, PopularityHalfLife));

      // What came after what, within one sitting.
      if (previous is not null && !play.Auto &&
          play.PlayedUtc - previous.PlayedUtc <= SessionGap &&
          tileOf.TryGetValue(Key(previous.Source, previous.TrackId), out var from) &&
          tileOf.TryGetValue(key, out var to) && from != to) {
        var weight = WhoWeight(play.AddedBy) * Decay(now - play.PlayedUtc, FlowHalfLife);
        brain.AddFlow(from, to, weight);

        // A transition is learned mostly the way round it happened; the
        // reverse direction counts at half the strength.
        brain.AddFlow(to, from, weight / 2);
      }

      // Set for autoplays too, so a requested song after an autoplay is not paired with the
      // request before it.
      previous = play;
    }

    foreach (var skip in data.Skips)
      brain.Add(brain._skips, Key(skip.Source, skip.TrackId),
        (skip.Auto ? 1.0 : 0.5) * Decay(now - skip.SkippedUtc, SkipHalfLife));

    // Computed only after every transition is in, so Weight can divide by the maximum for any
    // artist that has a flow row.
    foreach (var (from, tos) in brain._flow)
      brain._flowMax[from] = tos.Values.Max();

    brain.LearnWhen(data.Plays, catalog, tileOf, now);

    return brain;
  }

  private void Add(Dictionary<string, double> map, string key, double amount) =>
    map[key] = map.GetValueOrDefault(key) + amount;
  internal static double[] SlotsOf<TKey>(Dictionary<TKey, double[]> map, TKey key) =>
    map.TryGetValue(key, out var v) ? v : map[key] = new double[4];

  private void LearnWhen(IReadOnlyList<PlayRow> plays, CatalogSnapshot catalog,
      Dictionary<string, long> tileOf, DateTimeOffset now) {
    var genreOf = catalog.Artists.ToDictionary(a => a.Id, a => a.Genre);
    // One part — the time of day, the day — counted per artist, and per
    // genre: the category prior mostly carries, the artist's own plays
    // correcting whatever the category says about them in particular.
    void Learn(Func<DateTime, int> slotOf, Dictionary<long, double[]> lifts) {
      var byPart = new double[4];
      var byArtist = new Dictionary<long, double[]>();
      var byGenre = new Dictionary<string, double[]>();
      foreach (var play in plays) {
        if (play.Auto || !tileOf.TryGetValue(Key(play.Source, play.TrackId), out var artist)) continue;
        // Slots come from the play's wall-clock time in the chosen zone, so a 23:30 UTC play can
        // land in another part of the day locally.
        var slot = slotOf(TimeZoneInfo.ConvertTime(play.PlayedUtc, _zone).DateTime);
        var w = WhoWeight(play.AddedBy) * Decay(now - play.PlayedUtc, PopularityHalfLife);
        byPart[slot] += w;
        SlotsOf(byArtist, artist)[slot] += w;
        // Every artist reached through tileOf comes from the catalog, so genreOf has its id.
        SlotsOf(byGenre, genreOf[artist])[slot] += w;
      }

      var total = byPart.Sum();
      // Without any learnable play the tables stay empty, and Weight then leaves the time-of-day
      // factor at 1.
      if (total <= 0) return;

      foreach (var artist in catalog.Artists) {
        var genre = byGenre.GetValueOrDefault(artist.Genre) ?? new double[4];
        var own = byArtist.GetValueOrDefault(artist.Id) ?? new double[4];
        var genreTotal = genre.Sum();
        var artistTotal = own.Sum();
        var row = new double[4];
        for (var slot = 0; slot < 4; slot++) {
          // A slot's share of all learnable plays; total is above zero here, so this never divides
          // by zero.
          var share = byPart[slot] / total;
          // A slot nobody ever plays in says nothing about anyone.
          if (share <= 0) { row[slot] = 1; continue; }

          // The genre's share of a slot over the house-wide share, shrunk toward 1 by five plays'
          // worth of prior. With no genre plays it is exactly 1; with 10 of 20 genre plays in a
          // slot the house gives half of all play to, it is (10+2.5)/(25·0.5) = 1.
          var category = (genre[slot] + SlotPrior * share) / ((genreTotal + SlotPrior) * share);
          // The artist's own share over the house share, shrunk toward the genre's figure rather
          // than toward 1, so an artist with few plays mostly inherits its genre's lift.
          var artistEffect = (own[slot] + SlotPrior * share * category) / ((artistTotal + SlotPrior) * share);
          row[slot] = Math.Clamp(artistEffect, 0.5, 2.0);
        }
        lifts[artist.Id] = row;
      }
    }

    Learn(TimeOfDay, _byTimeOfDay);
    Learn(Day, _byDay);
  }

  // Flow counts: artist id → following artist id → weight.
  private void AddFlow(long from, long to, double amount) {
    if (!_flow.TryGetValue(from, out var tos)) _flow[from] = tos = new Dictionary<long, double>();
    tos[to] = tos.GetValueOrDefault(to) + amount;
  }

  // Relative weight of one catalog track as the next autoplay pick.
  // Flow is measured from the artist playing now; the same artist again
  // is held back.
  public double Weight(CatalogTrack track, long artistId, long? currentArtist, DateTimeOffset? at = null) {
    var when = 1.0;
    if (at is { } moment &&
        _byTimeOfDay.TryGetValue(artistId, out var byTime) && _byDay.TryGetValue(artistId, out var byDay)) {
      var local = TimeZoneInfo.ConvertTime(moment, _zone).DateTime;
      // Only applied when both tables know the artist; the product is clamped to 0.4–3.0, although
      // each factor alone is already 0.5–2.0.
      when = Math.Clamp(byTime[TimeOfDay(local)] * byDay[Day(local)], 0.4, 3.0);
    }

    var key = Key(track.Source, track.TrackId);
    // Logarithmic, so ten times the plays adds a fixed amount instead of ten times the weight. No
    // history gives exactly 1.
    var popularity = 1 + 1.5 * Math.Log(1 + _popularity.GetValueOrDefault(key));
    // Each unit of decayed skip weight cuts the chance to 0.4 of itself, with a floor of 0.03 so a
    // much-skipped track can still come up.
    var skips = Math.Max(0.03, Math.Pow(0.4, _skips.GetValueOrDefault(key)));

    var flow = 1.0;
    if (currentArtist is { } current) {
      if (current == artistId) flow = 0.35;
      else if (_flow.TryGetValue(current, out var tos) && tos.TryGetValue(artistId, out var seen))
        flow = 1 + 3 * (seen / _flowMax[current]) * Math.Min(1, seen / FlowConfidence);
    }

    return popularity * skips * flow * when;
  }

  // A weighted random pick: the index into the pool, or -1 when it's empty.
  public static int Pick<T>(IReadOnlyList<T> pool, Func<T, double> weight, Random random) {
    if (pool.Count == 0) return -1;
    var weights = pool.Select(x => Math.Max(0, weight(x))).ToArray();
    var total = weights.Sum();
    // All weights zero or negative: fall back to a uniform pick rather than always returning the
    // first entry.
    if (total <= 0) return random.Next(pool.Count);
    var roll = random.NextDouble() * total;
    for (var i = 0; i < pool.Count; i++) {
      roll -= weights[i];
      if (roll <= 0) return i;
    }
    // Covers rounding leaving a sliver of roll after the last weight.
    return pool.Count - 1;
  }
}
