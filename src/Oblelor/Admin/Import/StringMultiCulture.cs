/*
 * Holds text that may have separate French and English values plus a fallback used for any culture
 * not set. It converts to Bilingual and compares names across languages for import matching.
 */
using System.Collections.Specialized;
using Pos.Shared;

namespace Oblelor.Admin.Import;

public class StringMultiCulture
{
    private readonly string _anyCulture;

    private readonly NameValueCollection _values = new NameValueCollection();

    public StringMultiCulture()
    {
    }

    public StringMultiCulture(string str)
    {
        _anyCulture = str;
    }

    public void Add(string str, string culture)
    {
        if (str == null) return;
        // Adding the same culture twice keeps both, and the NameValueCollection indexer then
        // returns them joined by commas.
        _values.Add(culture, str);
    }

    public static implicit operator Bilingual(StringMultiCulture str)
    {
        return new Bilingual(str.Fr, str.En);
    }

    public string En => _values["en"] ?? _anyCulture;

    public string Fr => _values["fr"] ?? _anyCulture;

    /// <summary>
    /// True only when the French and English values differ; text with just a fallback is not
    /// bilingual.
    /// </summary>
    public bool IsBilingual => Fr != En;

    public bool Equals(string str)
    {
        // Requires both the English and French values to equal the string.
        return str == En && str == Fr;
    }

    public override string ToString()
    {
        return Fr ?? En ?? string.Empty;
    }

    public Bilingual ToBilingual()
    {
        return new Bilingual(Fr, En);
    }

    public bool IsMatching(StringMultiCulture name)
    {
        // Matches when either language is equal, ignoring a language this instance leaves null.
        return En != null && name.En == En || Fr != null && name.Fr == Fr;
    }
}
