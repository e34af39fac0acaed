using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Pos.Shared
{
  /// <summary>
  /// A text in French and in English; Text is the one of the current language, or the other one when it is empty.
  /// </summary>
  [DataContract]
  public class Bilingual
  {
    [DataMember(Order = 1)]
    public string Fr { get; set; }

    [DataMember(Order = 2)]
    public string En { get; set; }

    public Bilingual()
    {
    }

    public Bilingual(string fr = null, string en = null)
    {
      Fr = fr;
      En = en;
    }

    /// <summary>
    /// The text of one language ("fr" or "en"), without falling back on the other.
    /// </summary>
    public string this[string lang]
    {
      get { return Translation.IsEnglish(lang) ? En : Fr; }
      set
      {
        if (Translation.IsEnglish(lang)) En = value;
        else Fr = value;
      }
    }

    public bool IsEmpty => string.IsNullOrWhiteSpace(Fr) && string.IsNullOrWhiteSpace(En);

    public string Text
    {
      get
      {
        if (Oblelor.Culture.IsFrench) return string.IsNullOrWhiteSpace(Fr) ? En : Fr;
        return string.IsNullOrWhiteSpace(En) ? Fr : En;
      }
    }

    public override string ToString() => Text ?? string.Empty;

    /// <summary>
    /// Reads {"Fr": ..., "En": ...}; null or empty gives an empty Bilingual, and text that is not JSON is taken as the same
    /// text in both languages.
    /// </summary>
    public static Bilingual FromJson(string json)
    {
      if (string.IsNullOrWhiteSpace(json)) return new Bilingual();
      var trimmed = json.Trim();
      if (!trimmed.StartsWith("{")) return new Bilingual(json, json);
      try
      {
        return JsonConvert.DeserializeObject<Bilingual>(trimmed) ?? new Bilingual();
      }
      catch (JsonException)
      {
        return new Bilingual(json, json);
      }
    }
  }

  public interface IDateTimeProvider
  {
    DateTime Now { get; }
    DateTime UtcNow { get; }
  }

  /// <summary>
  /// The clock of the machine.
  /// </summary>
  public class RealDateTimeProvider : IDateTimeProvider
  {
    public DateTime Now => DateTime.Now;
    public DateTime UtcNow => DateTime.UtcNow;
  }

  /// <summary>
  /// A dictionary whose entries enumerate in the order they were added (as long as none is removed).
  /// </summary>
  public class ListDictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
  {
  }
}
