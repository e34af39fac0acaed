using System;
using System.Runtime.Serialization;

namespace Newsletter {
  /// <summary>
  /// Stored inside the recipient's serialized Clicks list; the order numbers must stay stable for
  /// existing data to read.
  /// </summary>
  [DataContract]
  public class Click {
    [DataMember(Order=1)]
    public DateTime Date { get; set; }
    [DataMember(Order=2)]
    public string Link { get; set; }
  }
}
