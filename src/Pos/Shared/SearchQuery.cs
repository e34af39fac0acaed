using System;
using System.Collections.Generic;
using System.Linq;

namespace Pos.Shared
{
    /// <summary>
    /// A product search as typed by the customer, cut into words (lower case, without accents)
    /// to score the products' keywords.
    /// </summary>
    public class SearchQuery
    {
        readonly bool _isSearchFuzzyEnable;
        readonly List<string> _tokens;
        readonly List<char> _singleLetters;

        public SearchQuery(string searchQuery, bool isSearchFuzzyEnable)
        {
            Original = (searchQuery ?? string.Empty).Trim();
            OriginalNoAccent = Util.StripAccent(Original);
            _isSearchFuzzyEnable = isSearchFuzzyEnable;
            var words = Index.Tokenize(Original).Distinct().ToList();
            _tokens = words.Where(w => w.Length > 1).ToList();
            _singleLetters = words.Where(w => w.Length == 1).Select(w => w[0]).ToList();
        }

        public string Original { get; }

        public string OriginalNoAccent { get; }

        /// <summary>
        /// Words of two letters or more.
        /// </summary>
        public IEnumerable<string> Tokens => _tokens;

        /// <summary>
        /// Words of one letter (or digit).
        /// </summary>
        public IEnumerable<char> SingleLetter => _singleLetters;

        /// <summary>
        /// Score of the words against a set of keywords: 4 for a word found as is, 2 for a word
        /// that starts a keyword (3 letters or more), 1 for a word one typing error away from a
        /// keyword (5 letters or more) when the fuzzy search is on.
        /// </summary>
        public int MatchScore(HashSet<string> keywords)
        {
            if (keywords == null || keywords.Count == 0) return 0;
            var score = 0;
            foreach (var token in _tokens)
            {
                if (keywords.Contains(token))
                    score += 4;
                else if (token.Length >= 3 && keywords.Any(k => k.StartsWith(token, StringComparison.Ordinal)))
                    score += 2;
                else if (_isSearchFuzzyEnable && token.Length >= 5 && keywords.Any(k => IsOneEditAway(token, k)))
                    score += 1;
            }
            return score;
        }

        static bool IsOneEditAway(string a, string b)
        {
            if (Math.Abs(a.Length - b.Length) > 1) return false;
            int i = 0, j = 0, edits = 0;
            while (i < a.Length && j < b.Length)
            {
                if (a[i] == b[j]) { i++; j++; continue; }
                if (++edits > 1) return false;
                if (a.Length > b.Length) i++;
                else if (a.Length < b.Length) j++;
                else { i++; j++; }
            }
            edits += (a.Length - i) + (b.Length - j);
            return edits <= 1;
        }

        public override string ToString() => Original;
    }
}
