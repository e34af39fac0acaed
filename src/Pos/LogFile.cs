using System;
using System.Configuration;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Pos
{
  /// <summary>
  /// Text logs of the application, one file per log name under the log folder (appSettings "logPath", otherwise App_Data/logs
  /// of the application). A log name may hold sub-folders ("api/test"). With bAppendTimestampToFilename the file is per day
  /// ("emails-2024-03-05.txt", or "emails.2024-03-05.txt" with bAppendDot).
  /// </summary>
  public static class LogFile
  {
    private static readonly object _lock = new object();

    public static string LogFolder
    {
      get
      {
        var folder = ConfigurationManager.AppSettings["logPath"];
        if (string.IsNullOrWhiteSpace(folder))
        {
          folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "logs");
        }
        else if (!Path.IsPathRooted(folder))
        {
          folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder.TrimStart('~', '/', '\\'));
        }
        return folder;
      }
    }

    /// <summary>
    /// The file of a log, for the day of date when the file is per day.
    /// </summary>
    public static string GetLogFilename(string logName, bool bAppendTimestampToFilename, bool bAppendDot, DateTime date)
    {
      var name = (logName ?? "log").Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
      if (bAppendTimestampToFilename)
      {
        name += (bAppendDot ? "." : "-") + date.ToString("yyyy-MM-dd");
      }
      return Path.Combine(LogFolder, name + ".txt");
    }

    /// <summary>
    /// Appends a line "date time message" to the log, followed by an empty line when lineBreakAfter. Errors while writing are
    /// ignored: logging never breaks the caller.
    /// </summary>
    public static void Log(string logName, string msg, bool bAppendTimestampToFilename = false, bool bAppendDot = false, bool lineBreakAfter = false)
    {
      var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine;
      if (lineBreakAfter) line += Environment.NewLine;
      Append(GetLogFilename(logName, bAppendTimestampToFilename, bAppendDot, DateTime.Today), line);
    }

    /// <summary>
    /// Appends the object as JSON on one line, so that the file can be read back line by line (an empty line follows when
    /// lineBreakAfter). Errors while writing are ignored.
    /// </summary>
    public static void LogJson(string logName, object obj, bool bAppendTimestampToFilename = false, bool bAppendDot = false, bool lineBreakAfter = false)
    {
      string json;
      try
      {
        json = JsonConvert.SerializeObject(obj, Formatting.None, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
      }
      catch (Exception e)
      {
        json = JsonConvert.SerializeObject(new { error = "Cannot serialize " + obj?.GetType() + ": " + e.Message });
      }
      json += Environment.NewLine;
      if (lineBreakAfter) json += Environment.NewLine;
      Append(GetLogFilename(logName, bAppendTimestampToFilename, bAppendDot, DateTime.Today), json);
    }

    private static void Append(string filename, string text)
    {
      try
      {
        lock (_lock)
        {
          var folder = Path.GetDirectoryName(filename);
          if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
          File.AppendAllText(filename, text, new UTF8Encoding(false));
        }
      }
      catch (Exception)
      {
        // logging must never break the caller
      }
    }
  }
}
