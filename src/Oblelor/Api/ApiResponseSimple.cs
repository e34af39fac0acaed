using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Oblelor.Api
{
  /// <summary>
  /// Response of an API call that returns no data: whether it succeeded and, on failure, the message, its error code and context.
  /// </summary>
  public class ApiResponseSimple
  {
    public bool Success { get; set; }

    public string Message { get; set; }

    public string ErrorMessageCode { get; set; }

    public Dictionary<string, string> Data { get; set; }

    public static ApiResponseSimple Failure(string message, string errorMessageCode = null, Dictionary<string, string> exceptionData = null)
    {
      return new ApiResponseSimple()
      {
        Success = false,
        Message = message,
        ErrorMessageCode = errorMessageCode,
        Data = exceptionData
      };
    }
  }

  /// <summary>
  /// Input or output of an API that carries nothing.
  /// </summary>
  [DataContract]
  public class Nothing
  {
  }
}
