using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pos.Shared
{
  /// <summary>
  /// Builds the keyword sets of the product search: words in lower case without accents, each word going to the first set
  /// only when none of the other sets given (sets of higher weight) already has it.
  /// </summary>
  public static class Index
  {
    public static void AddToHash(IEnumerable<string> values, HashSet<string> target, params HashSet<string>[] alreadyIndexed)
    {
      if (values == null) return;
      foreach (var value in values)
      {
        AddToHashString(value, target, alreadyIndexed);
      }
    }

    public static void AddToHashString(string text, HashSet<string> target, params HashSet<string>[] alreadyIndexed)
    {
      foreach (var word in Tokenize(text))
      {
        if (alreadyIndexed != null && alreadyIndexed.Any(set => set != null && set.Contains(word))) continue;
        target.Add(word);
      }
    }

    /// <summary>
    /// The words of a text: letters and digits, lower case, without accents.
    /// </summary>
    public static IEnumerable<string> Tokenize(string text)
    {
      if (string.IsNullOrWhiteSpace(text)) yield break;
      var normalized = Util.StripAccent(text).ToLowerInvariant();
      var sb = new StringBuilder();
      foreach (char c in normalized)
      {
        if (char.IsLetterOrDigit(c))
        {
          sb.Append(c);
        }
        else if (sb.Length > 0)
        {
          yield return sb.ToString();
          sb.Clear();
        }
      }
      if (sb.Length > 0) yield return sb.ToString();
    }
  }
}
