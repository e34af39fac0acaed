using System.Runtime.Serialization;
using Pos.Shared;

namespace Oblelor.Admin.Api.Reports.CustomersSummary;

[DataContract]
public class StoreNameAndId
{
    /// <summary>
    /// Both members are always written, even a zero id or a null name.
    /// </summary>
    [DataMember(EmitDefaultValue = true)]
    public int IdStore { get; set; }

    [DataMember(EmitDefaultValue = true)]
    public string StoreName { get; set; }

    public StoreNameAndId(int idStore, string name)
    {
        IdStore = idStore;
        StoreName = name;
    }
}
