using System.Collections.Generic;
using System.Text;

namespace Oblelor.Exceptions
{
  public static class ErrorInformation
  {
    /// <summary>
    /// Fills the placeholders of a message template ({name} or {0}) in order with the parameters.
    /// A placeholder without a parameter stays as written; parameters without placeholders are appended.
    /// </summary>
    public static string Format(string messageTemplate, object[] messageParameters)
    {
      if (messageTemplate == null) messageTemplate = string.Empty;
      if (messageParameters == null || messageParameters.Length == 0) return messageTemplate;

      var sb = new StringBuilder();
      int index = 0;
      int pos = 0;
      while (pos < messageTemplate.Length)
      {
        int open = messageTemplate.IndexOf('{', pos);
        int close = open < 0 ? -1 : messageTemplate.IndexOf('}', open + 1);
        if (open < 0 || close < 0)
        {
          sb.Append(messageTemplate, pos, messageTemplate.Length - pos);
          break;
        }
        sb.Append(messageTemplate, pos, open - pos);
        if (index < messageParameters.Length)
        {
          sb.Append(messageParameters[index]?.ToString() ?? "null");
          index++;
        }
        else
        {
          sb.Append(messageTemplate, open, close - open + 1);
        }
        pos = close + 1;
      }
      for (; index < messageParameters.Length; index++)
      {
        sb.Append(" [").Append(messageParameters[index]?.ToString() ?? "null").Append(']');
      }
      return sb.ToString();
    }

    /// <summary>
    /// The names of the placeholders of a message template, in order.
    /// </summary>
    public static List<string> PlaceholderNames(string messageTemplate)
    {
      var names = new List<string>();
      if (messageTemplate == null) return names;
      int pos = 0;
      while (true)
      {
        int open = messageTemplate.IndexOf('{', pos);
        if (open < 0) break;
        int close = messageTemplate.IndexOf('}', open + 1);
        if (close < 0) break;
        names.Add(messageTemplate.Substring(open + 1, close - open - 1));
        pos = close + 1;
      }
      return names;
    }
  }
}
