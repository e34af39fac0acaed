using System;
using System.Runtime.Serialization;

namespace Oblelor.Api
{
  /// <summary>
  /// One entry per request, filled by ApiBase. EmitDefaultValue=false leaves out null strings and
  /// zero lengths when the DataContract attributes are honoured.
  /// </summary>
  [DataContract]
  public class LogInfo
  {
    [DataMember(EmitDefaultValue = false)] public object Response;
    [DataMember(EmitDefaultValue = false)] public string Url;
    [DataMember(EmitDefaultValue = false)] public string Error;
    [DataMember(EmitDefaultValue = false)] public string Info;
    [DataMember(EmitDefaultValue = false)] public long ReceivedLength;
    [DataMember(EmitDefaultValue = false)] public long SendLength;
    [DataMember(EmitDefaultValue = false)] public long ElapseMs { get; set; }

    /// <summary>
    /// Time of when the response has been processed, not the time of the request
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public DateTime Date = DateTime.Now;
  }
}
