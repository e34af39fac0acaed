using System;
using System.Globalization;
using System.Threading;
using System.Web;

namespace Oblelor
{
  /// <summary>
  /// The language of the current request ("fr" or "en"). Setting it also sets the culture of the thread to the Canadian
  /// culture of the language (fr-CA, en-CA), so numbers, dates and amounts follow it.
  /// </summary>
  public static class Culture
  {
    private const string ContextKey = "Oblelor.Culture.Lang";

    [ThreadStatic]
    private static string _lang;

    public static string Lang
    {
      get
      {
        var context = HttpContext.Current;
        if (context?.Items[ContextKey] is string lang) return lang;
        if (_lang != null) return _lang;
        return Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "en" : "fr";
      }
      set
      {
        if (string.IsNullOrWhiteSpace(value)) return;
        var lang = value.Trim().ToLowerInvariant();
        _lang = lang;
        var context = HttpContext.Current;
        if (context != null) context.Items[ContextKey] = lang;
        try
        {
          var culture = CultureInfo.GetCultureInfo(lang + "-CA");
          Thread.CurrentThread.CurrentCulture = culture;
          Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
          // an unknown language keeps the culture of the thread
        }
      }
    }

    public static bool IsFrench => Lang == "fr";
  }
}
