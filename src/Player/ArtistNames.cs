using System.Text.RegularExpressions;

namespace TorreNex.Host.Player;

// One artist is written several ways; names compare equal once case, a leading "the",
// "&" versus "and" and anything that is not a letter or digit are set aside.
public static partial class ArtistNames
{
  public static bool Same(string? a, string? b)
  {
    string key = Key(a);
    // Two names with an empty key never match, so "!!!" is not the same as "???".
    return key.Length > 0 && key == Key(b);
  }

  // The lead artist of a credit: the first name in it, without anyone featured.
  public static string Lead(string credit)
  {
    // "A, B feat. C" splits to "A, B", then the comma cut leaves "A". A leading comma (comma at 0)
    // is not cut.
    string first = FeatPattern().Split(credit)[0];
    int comma = first.IndexOf(", ", StringComparison.Ordinal);
    return (comma > 0 ? first[..comma] : first).Trim();
  }

  private static string Key(string? name)
  {
    string text = (name ?? "").ToLowerInvariant().Replace("&", "and");
    // Only a leading "the" followed by a space is dropped. "The Beatles & Co" gives
    // "beatlesandco", and "Theatre" keeps its letters.
    if (text.StartsWith("the ", StringComparison.Ordinal))
      text = text[4..];
    return NotAlphanumeric().Replace(text, "");
  }

  // "feat", "ft" (each with or without a period) and "featuring".
  [GeneratedRegex(@"\s+(?:feat\.?|ft\.?|featuring)\s+", RegexOptions.IgnoreCase)]
  private static partial Regex FeatPattern();

  /// <summary>
  /// Letters and digits of any script are kept; the input is lowercased first.
  /// </summary>
  [GeneratedRegex(@"[^\p{L}\p{N}]")]
  private static partial Regex NotAlphanumeric();
}
