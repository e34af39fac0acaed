using System.Collections.Generic;
using System.Runtime.Serialization;
using WebSite.Models;

namespace Oblelor.Api.Ecommerce.AttribSelection
{
    /// <summary>
    /// Options, ActiveFilters and SampleProducts stay null when they do not apply. That means no
    /// useful options, no request filters, or NbProductsSample of 0 or less.
    /// </summary>
    [DataContract()]
    public class ApiProductSelectionByAttribResponse
    {
        [DataMember(Name = "attribName")]
        public string AttribName;
        [DataMember(Name = "idAttrib")]
        public int IdAttrib;
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }
        [DataMember(Name = "options")]
        public List<AttribFilterChoice> Options;
        [DataMember(Name = "activeFilters")]
        public List<AttribFilterActive> ActiveFilters;
        [DataMember(Name = "urlViewAll")]
        public string UrlViewAll;

        [DataMember(Name = "sampleProducts")]
        public List<ProductApi> SampleProducts { get; set; }
    }

    [DataContract()]
    public class AttribFilterActive
    {
        [DataMember(Name = "idAttrib")]
        public int IdAttrib;
        [DataMember(Name = "title")]
        public string Title;
        [DataMember(Name = "values")]
        public List<IdAttribValueTitle> Values = new List<IdAttribValueTitle>();
    }

    [DataContract()]
    public class IdAttribValueTitle
    {
        [DataMember(Name = "idAttribValue")]
        public ushort IdAttributValue;
        [DataMember(Name = "title")]
        public string Title;
    }

    [DataContract()]
    public class AttribFilterChoice
    {
        [DataMember(Name = "idAttribValue")]
        public ushort IdAttributValue;
        [DataMember(Name = "title")]
        public string Title;
        /// <summary>
        /// Number of products in the current selection that have this value.
        /// </summary>
        [DataMember(Name = "nbProducts")]
        public int NbProducts;
        /// <summary>
        /// The listing URL keeps the current category and filters and adds this value.
        /// </summary>
        [DataMember(Name = "url")]
        public string Url;
    }
}
