using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TorreNex.Host.Catalog;

public static class LibrarySearch
{
    // Artists and tracks matching a query against the built-in library,
    // best match first. Songs whose artist matched are carried over even
    // when the title doesn't match the words themselves (typing the
    // artist's name should list their songs too).
    //
    // Words match whole words in them (prefix, so "prince" matches
    // "Princess") and whole names they start ("now hear" finds
    // "Now Hear This").
    //
    // Words no local name holds get corrected to a name holding a near
    // variant ("petey" finds "petty") - but only once exact-prefix
    // matching alone has found nothing.
    public static Results Search(CatalogSnapshot? catalog, string query)
    {
        if (catalog == null) return Results.None;
        var strict = Run(catalog, query, typosOk: false);
        // The typo-tolerant pass runs only when the strict pass found neither artists nor tracks.
        // A single exact hit suppresses all fuzzy results.
        return strict.Artists.Count > 0 || strict.Tracks.Count > 0
            ? strict
            : Run(catalog, query, typosOk: true);
    }

    private static Results Run(CatalogSnapshot catalog, string query, bool typosOk)
    {
        var words = QueryWords(query);
        if (words.Length == 0) return Results.None;

        // A named genre's artists, scored below any name match.
        var byArtist = new Dictionary<CatalogArtist, int>(ReferenceEqualityComparer.Instance);
        foreach (var artist in catalog.Artists)
        {
            // A genre hit scores 1, below any name match, which scores 2 to 4 in a strict pass. In
            // the typo pass, a near name ties with a genre hit.
            var score = Math.Max(Score(words, artist.Name, typosOk),
                IsGenre(artist.Genre, query) ? 1 : 0);
            if (score > 0) byArtist[artist] = score;
        }

        var tracks = new List<TrackHit>();
        foreach (var artist in catalog.Artists)
        {
            // The artist score, 0 when the artist didn't match, lets each of their tracks inherit
            // it.
            var artistScore = byArtist.GetValueOrDefault(artist);
            foreach (var track in artist.Tracks)
            {
                var score = Score(words, track.Title, typosOk);
                // Title matches rank above the artist's own score; failing
                // both, the query words may spread over title, artist and album.
                var trackScore = score > 0 ? 10 + score
                    : artistScore > 0 ? artistScore
                    : MatchesAll(words, typosOk, track.Title, track.Artist, track.Album, artist.Name) ? 1
                    : 0;
                if (trackScore > 0) tracks.Add(new TrackHit(track, artist, trackScore));
            }
        }

        return new Results(
            byArtist.Select(kv => new ArtistHit(kv.Key, kv.Value))
                .OrderByDescending(a => a.Score).ToList(),
            tracks.OrderByDescending(t => t.Score).ToList());
    }

    static readonly Regex Junk = new("[^a-z0-9]+", RegexOptions.Compiled);
    static readonly Regex GenreJunk = new("[^a-z0-9]");

    // Accents strip and punctuation flattens into spaces, so
    // "the-stills" and "the stills" alike.
    public static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var t = new StringBuilder(s.Normalize(NormalizationForm.FormD).Length);
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                t.Append(c);
        // "&" becomes " and " before punctuation is flattened, so "Simon & Garfunkel" matches a
        // query of "simon and garfunkel". Apostrophes are removed rather than spaced, so "don't"
        // stays one word, "dont".
        var flat = t.ToString().ToLowerInvariant().Replace("&", " and ")
            .Replace("'", "").Replace("’", "");
        return Junk.Replace(flat, " ").Trim();
    }

    // The words a query searches for: normalized, 'the' dropped unless it's
    // all the query has.
    public static string[] QueryWords(string query)
    {
        var words = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var meaningful = words.Where(w => w != "the").ToArray();
        // A query of only "the" keeps it, rather than searching for nothing.
        return meaningful.Length > 0 ? meaningful : words;
    }

    // Whether a and b are at most max edits apart, giving up early once a
    // whole row exceeds it.
    static bool Near(string a, string b, int max)
    {
        if (Math.Abs(a.Length - b.Length) > max) return false;
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var next = new int[b.Length + 1];
            next[0] = i;
            var best = i;
            for (var j = 1; j <= b.Length; j++)
            {
                // This is the Levenshtein recurrence over deletion, insertion and substitution.
                // For example, "petey" against "petty" costs one substitution plus one deletion,
                // which is 2.
                next[j] = Math.Min(Math.Min(row[j] + 1, next[j - 1] + 1),
                    row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                best = Math.Min(best, next[j]);
            }
            // Row minima never decrease, so once a whole row exceeds max, the final distance must
            // exceed it too.
            if (best > max) return false;
            row = next;
        }
        return row[b.Length] <= max;
    }

    // A query word matches a text word when the text word starts with it
    // ("prince" matching "princess") or, failing that and when typos are
    // allowed, lands within a few letters of it ("petey" matching "petty") -
    // short words tolerate none.
    static bool WordIn(string word, string[] textWords, bool typosOk)
    {
        if (textWords.Any(t => t.StartsWith(word, StringComparison.Ordinal))) return true;
        // Allowed edits: 0 under five letters, 1 for five to seven, 2 from eight up. A typo-only
        // match needs both typosOk and enough length.
        var typos = !typosOk ? 0 : word.Length >= 8 ? 2 : word.Length >= 5 ? 1 : 0;
        return typos > 0 && textWords.Any(t => Near(word, t, typos));
    }

    // Every query word (at any word in the given texts, prefix or typo
    // close) must be there. False for a query of no words at all.
    public static bool MatchesAll(string[] words, bool typosOk, params string?[] texts)
    {
        if (words.Length == 0) return false;
        // Null texts join as empty, and any empty words left by the split can only prefix-match an
        // empty query word, which never occurs.
        var textWords = Normalize(string.Join(' ', texts)).Split(' ');
        return words.All(w => WordIn(w, textWords, typosOk));
    }

    // With matchAnyWord, any one query word found in the texts is enough
    // (a spoken artist may name more or less than the credit does);
    // without it, every word must be there, as above. No typos either way.
    public static bool MatchesAll(string[] words, bool matchAnyWord, IReadOnlyList<string?> texts) =>
        matchAnyWord
            ? words.Any(w => MatchesAll([w], typosOk: false, [.. texts]))
            : MatchesAll(words, typosOk: false, [.. texts]);

    // Exact name, then the name leading with the query words, then every
    // word prefix-matching a word of the name in any order, then close
    // matches as a last resort; 0 when nothing is found.
    public static int Score(string[] words, string name, bool typosOk = false)
    {
        if (words.Length == 0) return 0;
        var n = Normalize(name);
        var q = string.Join(' ', words);
        // The query is rebuilt from words with "the" dropped, so "the stills" scores 4 against a
        // name normalized to "stills" but only 2 against "the stills".
        if (n == q) return 4;
        if (n.StartsWith(q, StringComparison.Ordinal)) return 3;
        if (MatchesAll(words, typosOk: false, name)) return 2;
        return typosOk && MatchesAll(words, typosOk: true, name) ? 1 : 0;
    }

    // A query naming a genre: its alphanumeric form ("electro clash" =
    // "electroclash") equals that of the genre or of one slash-separated
    // part of it.
    public static bool IsGenre(string? genre, string? query)
    {
        var q = GenreKey(query);
        if (q.Length == 0 || string.IsNullOrEmpty(genre)) return false;
        // The whole-genre comparison lets "hip hop" match "Hip-Hop". The per-part split catches
        // "Rock/Pop" when the query is "pop".
        return GenreKey(genre) == q
            || genre.Split('/').Any(part => GenreKey(part) == q);
    }

    // Lowercase letters and digits only, for genre comparisons.
    internal static string GenreKey(string? s) => GenreJunk.Replace((s ?? "").ToLowerInvariant(), "");

    public sealed record ArtistHit(CatalogArtist Artist, int Score);
    public sealed record TrackHit(CatalogTrack Track, CatalogArtist Artist, int Score);
    public sealed record Results(IReadOnlyList<ArtistHit> Artists, IReadOnlyList<TrackHit> Tracks)
    {
        public static readonly Results None = new([], []);
    }
}
