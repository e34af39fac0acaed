using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Pos.Shared
{
  /// <summary>
  /// Conversions and clean-up of strings and numbers.
  /// </summary>
  public static partial class Util
  {
    private static readonly CultureInfo CultureCa = new CultureInfo("fr-CA");

    public static bool StrToBool(this string value, bool defaultValue = false)
    {
      if (string.IsNullOrWhiteSpace(value)) return defaultValue;
      value = value.Trim();
      if (bool.TryParse(value, out bool result)) return result;
      switch (value.ToLowerInvariant())
      {
        case "1":
        case "on":
        case "yes":
        case "oui":
        case "y":
        case "o":
          return true;
        case "0":
        case "off":
        case "no":
        case "non":
        case "n":
          return false;
      }
      return defaultValue;
    }

    public static bool? ToBool(this string value, bool? defaultValue = null)
    {
      if (string.IsNullOrWhiteSpace(value)) return defaultValue;
      return StrToBool(value, defaultValue ?? false);
    }

    public static char? StrToCharNull(string value)
    {
      if (string.IsNullOrEmpty(value)) return null;
      return value[0];
    }

    public static DateTime StrToDate(string value)
    {
      if (string.IsNullOrWhiteSpace(value)) return DateTime.MinValue;
      if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result)) return result;
      if (DateTime.TryParse(value, out result)) return result;
      return DateTime.MinValue;
    }

    /// <summary>
    /// Accepts a dot or a comma as decimal mark ("1,5" and "1.5" give 1.5), a currency sign and spaces; what does not parse gives 0.
    /// With absolute the sign is dropped.
    /// </summary>
    public static decimal StrToDecimal(this string value, bool absolute = false)
    {
      if (string.IsNullOrWhiteSpace(value)) return 0;
      var s = value.Trim().Replace("$", "").Replace(" ", "").Replace("\u00a0", "").Replace(',', '.');
      decimal result = decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
      return absolute ? Math.Abs(result) : result;
    }

    public static double StrToDouble(this string value, double defaultValue = 0)
    {
      if (string.IsNullOrWhiteSpace(value)) return defaultValue;
      var s = value.Trim().Replace(',', '.');
      return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : defaultValue;
    }

    public static long StrToInt64(this string value, long defaultValue = 0)
    {
      return long.TryParse(value?.Trim(), out long result) ? result : defaultValue;
    }

    public static int ToInt(this string value, int defaultValue = 0)
    {
      return StrToInt(value, defaultValue);
    }

    /// <summary>
    /// DBNull and null give 0.
    /// </summary>
    public static int ToInt(this object value)
    {
      if (value == null || value is DBNull) return 0;
      if (value is string s) return StrToInt(s);
      return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    public static decimal ToDecimal(this string value)
    {
      return StrToDecimal(value);
    }

    /// <summary>
    /// DBNull and null give 0.
    /// </summary>
    public static decimal ToDecimal(this object value)
    {
      if (value == null || value is DBNull) return 0;
      if (value is string s) return StrToDecimal(s);
      return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    public static Guid ToGuid(this string value)
    {
      return Guid.TryParse(value?.Trim(), out Guid result) ? result : Guid.Empty;
    }

    public static string TrimOrNull(string value)
    {
      if (string.IsNullOrWhiteSpace(value)) return null;
      return value.Trim();
    }

    public static string Intern(string value)
    {
      return value == null ? null : string.Intern(value);
    }

    public static string StringTrimMaxLength(this string value, int maxLength)
    {
      if (value == null || value.Length <= maxLength) return value;
      return value.Substring(0, maxLength);
    }

    public static string StringTrimMaxLengthWitEllipsis(string value, int maxLength)
    {
      if (value == null || value.Length <= maxLength) return value;
      if (maxLength <= 3) return value.Substring(0, maxLength);
      return value.Substring(0, maxLength - 3) + "...";
    }

    /// <summary>
    /// Removes the accents ("é" becomes "e"), then cuts to maxLength when it is given.
    /// </summary>
    public static string StripAccent(string value, int maxLength = 0)
    {
      if (value == null) return null;
      var normalized = value.Normalize(NormalizationForm.FormD);
      var sb = new StringBuilder(normalized.Length);
      foreach (char c in normalized)
      {
        if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
          sb.Append(c);
      }
      var result = sb.ToString().Normalize(NormalizationForm.FormC);
      return maxLength > 0 ? StringTrimMaxLength(result, maxLength) : result;
    }

    /// <summary>
    /// A name usable in an URL or a file name: no accent, lower case, letters and digits with single dashes between words
    /// ("Café Noir 250g" gives "cafe-noir-250g").
    /// </summary>
    public static string CleanString(this string value)
    {
      if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
      var s = StripAccent(value).ToLowerInvariant();
      var sb = new StringBuilder(s.Length);
      bool dash = false;
      foreach (char c in s)
      {
        if (char.IsLetterOrDigit(c))
        {
          if (dash && sb.Length > 0) sb.Append('-');
          sb.Append(c);
          dash = false;
        }
        else
        {
          dash = true;
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Keeps the characters that a file name accepts, cut to maxLength.
    /// </summary>
    public static string StripInvalideCaracter(string value, int maxLength)
    {
      if (value == null) return null;
      var invalid = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
      var sb = new StringBuilder(value.Length);
      foreach (char c in value)
      {
        if (!invalid.Contains(c)) sb.Append(c);
      }
      return StringTrimMaxLength(sb.ToString().Trim(), maxLength);
    }

    /// <summary>
    /// Removes the characters XML 1.0 does not allow.
    /// </summary>
    public static string RemoveInvalidCharacterForXml(string value)
    {
      if (value == null) return null;
      var sb = new StringBuilder(value.Length);
      foreach (char c in value)
      {
        if (c == 0x9 || c == 0xA || c == 0xD || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD) || char.IsSurrogate(c))
          sb.Append(c);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Names typed all in capitals ("FRUITS ET LÉGUMES") are put in lower case with a capital first letter ("Fruits et légumes");
    /// with capitalizeEachWord every word starts with a capital ("Jean Tremblay"). Names already in mixed case stay as they are.
    /// </summary>
    public static string LowerCaseName(string name, bool capitalizeEachWord = false)
    {
      if (string.IsNullOrWhiteSpace(name)) return name;
      if (name.Any(char.IsLower)) return name;
      var lower = name.ToLower();
      if (!capitalizeEachWord) return char.ToUpper(lower[0]) + lower.Substring(1);
      var sb = new StringBuilder(lower.Length);
      bool startOfWord = true;
      foreach (char c in lower)
      {
        sb.Append(startOfWord ? char.ToUpper(c) : c);
        startOfWord = !char.IsLetterOrDigit(c) && c != '\'';
      }
      return sb.ToString();
    }

    /// <summary>
    /// The digits of the text; null gives null.
    /// </summary>
    public static string NumberOnly(string value)
    {
      if (value == null) return null;
      return new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// The digits of a phone number without the leading 1 of North American numbers, to compare phones.
    /// </summary>
    public static string PhoneNormalized(this string phone)
    {
      var digits = NumberOnly(phone);
      if (digits == null) return null;
      if (digits.Length == 11 && digits[0] == '1') digits = digits.Substring(1);
      return digits;
    }

    /// <summary>
    /// 10 digits become "(514) 555-1234", 7 digits "555-1234"; anything else stays as given.
    /// </summary>
    public static string PhoneNumberFormatting(string phone)
    {
      if (string.IsNullOrWhiteSpace(phone)) return phone;
      var digits = PhoneNormalized(phone);
      if (digits.Length == 10) return $"({digits.Substring(0, 3)}) {digits.Substring(3, 3)}-{digits.Substring(6)}";
      if (digits.Length == 7) return $"{digits.Substring(0, 3)}-{digits.Substring(3)}";
      return phone.Trim();
    }

    /// <summary>
    /// Upper case without spaces or dashes: "h2x 1y4" gives "H2X1Y4".
    /// </summary>
    public static string NormalizedPostalCode(string postalCode)
    {
      if (postalCode == null) return string.Empty;
      return new string(postalCode.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    public static bool IsEmailValid(string email)
    {
      if (string.IsNullOrWhiteSpace(email)) return false;
      try
      {
        var address = new System.Net.Mail.MailAddress(email.Trim());
        return address.Address == email.Trim() && Regex.IsMatch(address.Host, @"^[^.\s]+(\.[^.\s]+)+$");
      }
      catch (FormatException)
      {
        return false;
      }
    }

    public static bool IsValidUrl(this string url)
    {
      return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public static bool Contains(this string source, string value, StringComparison comparison)
    {
      if (source == null || value == null) return false;
      return source.IndexOf(value, comparison) >= 0;
    }

    public static bool Contains(string source, char value)
    {
      return source != null && source.IndexOf(value) >= 0;
    }

    /// <summary>
    /// Splits on the separator and keeps the values that parse; empty or null gives an empty set.
    /// </summary>
    public static HashSet<int> ParseHash(string value, string separator = ",")
    {
      return ParseHash<int>(value, separator);
    }

    public static HashSet<T> ParseHash<T>(string value, string separator = ",")
    {
      var result = new HashSet<T>();
      if (string.IsNullOrWhiteSpace(value)) return result;
      var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
      foreach (var token in value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
      {
        var t = token.Trim().Trim('[', ']').Trim(); // also a JSON array, as Settings.SetInventoryMode saves it
        if (t.Length == 0) continue;
        try
        {
          result.Add((T)converter.ConvertFromInvariantString(t));
        }
        catch (Exception)
        {
          // a value that does not parse is left out
        }
      }
      return result;
    }

    public static string ListToString<T>(this IEnumerable<T> values, string separator = ", ")
    {
      if (values == null) return null;
      var list = values.Where(v => v != null && !string.IsNullOrWhiteSpace(v.ToString())).Select(v => v.ToString()).Distinct().ToList();
      if (list.Count == 0) return null;
      return string.Join(separator, list);
    }

    /// <summary>
    /// The text of HTML: tags removed, entities decoded, spaces collapsed, cut to maxLength when it is given.
    /// </summary>
    public static string HtmlToString(string html, int maxLength = 0)
    {
      if (string.IsNullOrWhiteSpace(html)) return string.Empty;
      var text = Regex.Replace(html, @"<(br|/p|/div|/li|/h\d)\s*/?>", " ", RegexOptions.IgnoreCase);
      text = Regex.Replace(text, "<[^>]*>", string.Empty);
      text = WebUtility.HtmlDecode(text);
      text = Regex.Replace(text, @"\s+", " ").Trim();
      if (maxLength > 0) text = StringTrimMaxLength(text, maxLength);
      return text;
    }

    /// <summary>
    /// The text of HTML keeping its line breaks (br, p, div, li), cut to maxLength.
    /// </summary>
    public static string HtmlToText(string html, int maxLength = int.MaxValue)
    {
      if (string.IsNullOrWhiteSpace(html)) return string.Empty;
      var text = Regex.Replace(html, @"<(br|/p|/div|/li|/h\d)\s*/?>", "\n", RegexOptions.IgnoreCase);
      text = Regex.Replace(text, "<[^>]*>", string.Empty);
      text = WebUtility.HtmlDecode(text);
      text = Regex.Replace(text, @"[ \t\r\f\v]+", " ");
      text = Regex.Replace(text, @" *\n *", "\n");
      text = Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
      return StringTrimMaxLength(text, maxLength);
    }

    /// <summary>
    /// Turns the http(s) addresses of an HTML-encoded plain text into links.
    /// </summary>
    public static string FormatUrls(string inputPlainText)
    {
      if (string.IsNullOrEmpty(inputPlainText)) return inputPlainText;
      return Regex.Replace(inputPlainText, @"(https?://[^\s<]+)", "<a href=\"$1\" target=\"_blank\">$1</a>", RegexOptions.IgnoreCase);
    }

    public static decimal SafeDivision(decimal numerator, decimal denominator)
    {
      return denominator == 0 ? 0 : numerator / denominator;
    }

    /// <summary>
    /// "12,50 $" in French, "$12.50" in English (the current language); withoutSign leaves the currency sign out,
    /// noDecimalIfRound gives "12 $" for 12.00.
    /// </summary>
    public static string AmountToCurrency(decimal amount, bool withoutSign = false, bool noDecimalIfRound = false)
    {
      var culture = CurrentCultureCa();
      string format = noDecimalIfRound && amount == Math.Round(amount) ? "N0" : "N2";
      if (withoutSign) return amount.ToString(format, culture);
      return format == "N0" ? amount.ToString("C0", culture) : amount.ToString("C2", culture);
    }

    /// <summary>
    /// An amount with two decimals and a dot, as files and feeds want it ("12.50").
    /// </summary>
    public static string AmountToString(decimal amount)
    {
      return amount.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Two decimals only when the amount has cents ("12" or "12.50"), with the currency sign unless withoutSign.
    /// </summary>
    public static string AmountToStringSmart(decimal amount, bool withoutSign)
    {
      var culture = CurrentCultureCa();
      bool round = amount == Math.Round(amount);
      if (withoutSign) return amount.ToString(round ? "N0" : "N2", culture);
      return amount.ToString(round ? "C0" : "C2", culture);
    }

    /// <summary>
    /// A quantity without the useless zeros ("2" for 2.000, "1.5" for 1.500); withThousands adds group separators.
    /// </summary>
    public static string DecimalToString(this decimal value, bool withThousands)
    {
      var culture = CurrentCultureCa();
      return value.ToString(withThousands ? "#,##0.###" : "0.###", culture);
    }

    /// <summary>
    /// A weight in kg with three decimals at most ("0.254").
    /// </summary>
    public static string ToStringWeight(decimal quantity)
    {
      return quantity.ToString("0.000", CurrentCultureCa());
    }

    public static string DateTimeToString(DateTime date)
    {
      return date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A date and time usable in a file name ("2024-03-05 142501").
    /// </summary>
    public static string DateTimeToStringFile(DateTime date)
    {
      return date.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A date in the current language: "5 mars 2024" / "5 Mar 2024".
    /// </summary>
    public static string ToString(DateTime date)
    {
      if (date == DateTime.MinValue) return null;
      return date.ToString("d MMM yyyy", CurrentCultureCa());
    }

    /// <summary>
    /// A date that reads back with DateTime.Parse whatever the culture ("2024-03-05").
    /// </summary>
    public static string ToParsableString(DateTime date)
    {
      return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static CultureInfo CurrentCultureCa()
    {
      var lang = Oblelor.Culture.Lang;
      if (string.IsNullOrEmpty(lang)) return CultureCa;
      try
      {
        return CultureInfo.GetCultureInfo(lang + "-CA");
      }
      catch (CultureNotFoundException)
      {
        return CultureCa;
      }
    }
  }
}
