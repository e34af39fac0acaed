using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Pos.Shared
{
  /// <summary>
  /// Dictionaries, JSON, copies, files and drawing helpers.
  /// </summary>
  public static partial class Util
  {
    private static readonly Random _rnd = new Random();

    /// <summary>
    /// One shared generator, so that values picked in a row differ.
    /// </summary>
    public static Random Rnd => _rnd;

    #region Dictionaries

    /// <summary>
    /// Adds value to the entry of key, creating it at 0 first.
    /// </summary>
    public static void AddToDictionary<TKey>(this Dictionary<TKey, decimal> dictionary, TKey key, decimal value = 1)
    {
      dictionary.TryGetValue(key, out decimal current);
      dictionary[key] = current + value;
    }

    public static void AddToDictionary<TKey>(this Dictionary<TKey, int> dictionary, TKey key, int value = 1)
    {
      dictionary.TryGetValue(key, out int current);
      dictionary[key] = current + value;
    }

    /// <summary>
    /// Adds every entry of toAdd to dictionary; a null toAdd changes nothing.
    /// </summary>
    public static void AddToDictionary<TKey>(Dictionary<TKey, decimal> dictionary, Dictionary<TKey, decimal> toAdd)
    {
      if (toAdd == null || dictionary == null) return;
      foreach (var kv in toAdd)
      {
        AddToDictionary(dictionary, kv.Key, kv.Value);
      }
    }

    public static void AddDictionnary(Dictionary<int, decimal> dictionary, Dictionary<int, decimal> toAdd)
    {
      AddToDictionary(dictionary, toAdd);
    }

    /// <summary>
    /// Adds the values to the set of key, creating the set on the first use.
    /// </summary>
    public static void AddToDictionaryEntry<TKey, TValue>(Dictionary<TKey, HashSet<TValue>> lookup, TKey key, IEnumerable<TValue> values)
    {
      if (!lookup.TryGetValue(key, out HashSet<TValue> set))
      {
        set = new HashSet<TValue>();
        lookup[key] = set;
      }
      if (values != null) set.UnionWith(values);
    }

    /// <summary>
    /// The value of key, or the default of TValue when the key is missing or the dictionary null.
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
      if (dictionary == null || key == null) return default(TValue);
      return dictionary.TryGetValue(key, out TValue value) ? value : default(TValue);
    }

    public static T MinOrDefault<T>(this IEnumerable<T> values)
    {
      var list = values as ICollection<T> ?? values.ToList();
      return list.Count == 0 ? default(T) : list.Min();
    }

    #endregion

    #region JSON and copies

    public static JsonSerializerSettings JsonSettings => new JsonSerializerSettings()
    {
      ReferenceLoopHandling = ReferenceLoopHandling.Ignore
    };

    /// <summary>
    /// Leaves out nulls and default values, for compact JSON.
    /// </summary>
    public static JsonSerializerSettings JsonSettingsNoDefault => new JsonSerializerSettings()
    {
      ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
      NullValueHandling = NullValueHandling.Ignore,
      DefaultValueHandling = DefaultValueHandling.Ignore
    };

    public static string SerializedJson(this object obj)
    {
      return JsonConvert.SerializeObject(obj, JsonSettings);
    }

    public static string SerializedJsonNoDefault(object obj)
    {
      return JsonConvert.SerializeObject(obj, JsonSettingsNoDefault);
    }

    /// <summary>
    /// Null or empty text gives the default of T.
    /// </summary>
    public static T DeSerializedJson<T>(this string json)
    {
      if (string.IsNullOrWhiteSpace(json)) return default(T);
      return JsonConvert.DeserializeObject<T>(json, JsonSettings);
    }

    /// <summary>
    /// A deep copy: through protobuf for the types it serializes (the entities), through JSON for the others.
    /// </summary>
    public static T Clone<T>(this T source)
    {
      if (source == null) return default(T);
      if (ProtoBuf.Meta.RuntimeTypeModel.Default.CanSerialize(source.GetType()))
      {
        return (T)ProtoBuf.Meta.RuntimeTypeModel.Default.DeepClone(source);
      }
      return CloneJson(source);
    }

    /// <summary>
    /// A deep copy made through JSON.
    /// </summary>
    public static T CloneJson<T>(this T source)
    {
      if (source == null) return default(T);
      return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(source, JsonSettings), source.GetType(), JsonSettings);
    }

    #endregion

    #region Files

    /// <summary>
    /// The folder of the application's data (App_Data).
    /// </summary>
    private static string DataFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");

    private static string NormalizeSeparators(string path)
    {
      return path?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// The full path of a file or folder named relative to the application's data folder (App_Data).
    /// </summary>
    public static string GetFullPath(string fileName)
    {
      fileName = NormalizeSeparators(fileName ?? string.Empty).TrimStart(Path.DirectorySeparatorChar);
      return Path.Combine(DataFolder, fileName);
    }

    /// <summary>
    /// The full path of a folder relative to the data folder, created when missing and ending with a separator,
    /// so a file name can be appended to it.
    /// </summary>
    public static string GetFullPathAndCreateDirectory(string folder)
    {
      var path = GetFullPath(folder);
      if (!path.EndsWith(Path.DirectorySeparatorChar.ToString())) path += Path.DirectorySeparatorChar;
      Directory.CreateDirectory(path);
      return path;
    }

    /// <summary>
    /// Creates the folder of a file path (or the folder itself when the path ends with a separator).
    /// </summary>
    public static void CreateFolderIfNeeded(string outputFilename)
    {
      var folder = Path.GetDirectoryName(NormalizeSeparators(outputFilename));
      if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
      {
        Directory.CreateDirectory(folder);
      }
    }

    #endregion

    #region Urls

    /// <summary>
    /// The page that shows a transaction (isTransaction) or an order of the web shop (reservation), relative to the site.
    /// </summary>
    public static string GetWebUrl(int id, bool isTransaction = true)
    {
      if (isTransaction) return $"/transaction?id={id}";
      return $"/reservation?idOrder={id}"; // InternetOrder.QueryStringId
    }

    #endregion

    #region Drawing

    public static void SetGraphicHiQuality(Graphics graphic)
    {
      graphic.CompositingQuality = CompositingQuality.HighQuality;
      graphic.InterpolationMode = InterpolationMode.HighQualityBicubic;
      graphic.SmoothingMode = SmoothingMode.HighQuality;
      graphic.PixelOffsetMode = PixelOffsetMode.HighQuality;
      graphic.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    }

    /// <summary>
    /// The given font made smaller, down to minSize points, until the text (wrapped) fits in the size.
    /// </summary>
    public static Font AppropriateFont(Graphics g, int minSize, Size size, string text, Font font)
    {
      if (string.IsNullOrEmpty(text)) return font;
      var result = font;
      float fontSize = font.Size;
      while (fontSize > minSize)
      {
        var measured = g.MeasureString(text, result, size.Width);
        if (measured.Height <= size.Height && measured.Width <= size.Width) return result;
        fontSize -= 0.5f;
        result = new Font(font.FontFamily, fontSize, font.Style, font.Unit);
      }
      return result;
    }

    /// <summary>
    /// The given font made smaller, down to minSize points, until the text on one line fits in the width.
    /// </summary>
    public static Font AppropriateFontNoWrap(Graphics g, int minSize, int width, string text, Font font)
    {
      if (string.IsNullOrEmpty(text)) return font;
      var result = font;
      float fontSize = font.Size;
      while (fontSize > minSize)
      {
        var measured = g.MeasureString(text, result);
        if (measured.Width <= width) return result;
        fontSize -= 0.5f;
        result = new Font(font.FontFamily, fontSize, font.Style, font.Unit);
      }
      return result;
    }

    #endregion

    /// <summary>
    /// Sorts empty strings after the others; the others in ordinal ignore-case order.
    /// </summary>
    public class EmptyStringsAreLast : IComparer<string>
    {
      public int Compare(string x, string y)
      {
        bool xEmpty = string.IsNullOrEmpty(x);
        bool yEmpty = string.IsNullOrEmpty(y);
        if (xEmpty && yEmpty) return 0;
        if (xEmpty) return 1;
        if (yEmpty) return -1;
        return string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
      }
    }
  }
}
