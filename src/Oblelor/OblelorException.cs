using System;
using System.Collections.Generic;

namespace Oblelor
{
  /// <summary>
  /// Exception of the application: a message, optionally an error code (a translation tag the client can compare against)
  /// and context values kept in Exception.Data.
  /// </summary>
  public class OblelorException : Exception
  {
    public string ErrorMessageCode { get; }

    public OblelorException(string message) : base(message)
    {
    }

    public OblelorException(string errorMessageCode, string message) : base(message)
    {
      ErrorMessageCode = errorMessageCode;
    }

    /// <summary>
    /// The message is a template with named placeholders ({productName}) filled in order by the parameters; the parameters are kept in Data.
    /// </summary>
    public OblelorException(string errorMessageCode, string messageTemplate, params object[] messageParameters)
      : base(Exceptions.ErrorInformation.Format(messageTemplate, messageParameters))
    {
      ErrorMessageCode = errorMessageCode;
      if (messageParameters == null) return;
      var names = Exceptions.ErrorInformation.PlaceholderNames(messageTemplate);
      for (int i = 0; i < messageParameters.Length; i++)
      {
        string key = i < names.Count && !Data.Contains(names[i]) ? names[i] : "p" + i;
        Data[key] = messageParameters[i]?.ToString() ?? string.Empty;
      }
    }

    public OblelorException(string errorMessageCode, string message, Dictionary<string, string> context) : base(message)
    {
      ErrorMessageCode = errorMessageCode;
      if (context == null) return;
      foreach (var kv in context)
      {
        Data[kv.Key] = kv.Value;
      }
    }
  }

  /// <summary>
  /// An error the client shows to the user: ErrorMessageCode is a translation tag and Data holds the values of its placeholders.
  /// </summary>
  public class OblelorErrorException : OblelorException
  {
    public OblelorErrorException(string errorMessageCode, string message, Dictionary<string, string> context = null)
      : base(errorMessageCode, message, context)
    {
    }

    public OblelorErrorException(string errorMessageCode, string message, string contextKey, string contextValue)
      : base(errorMessageCode, message, new Dictionary<string, string> { [contextKey] = contextValue })
    {
    }
  }

  /// <summary>
  /// The data received is not what was expected (file, callback, ...).
  /// </summary>
  public class OblelorUnexpectedDataException : OblelorException
  {
    public OblelorUnexpectedDataException(string message) : base(message)
    {
    }
  }

  /// <summary>
  /// A value supplied by the user did not pass validation.
  /// </summary>
  public class OblelorValidationException : OblelorException
  {
    public OblelorValidationException(string errorMessageCode, string message) : base(errorMessageCode, message)
    {
    }
  }
}
