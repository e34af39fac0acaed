using System.Collections.Generic;
using System.Linq;
using System.Web;
using Oblelor;

namespace WebSite.Admin.Api
{
    /// <summary>
    ///This Api is used in searchbox for express selling.
    /// - No need for authentification
    /// <returns>Returns an array of store
    /// </returns>
    /// </summary>
    public class AdminApiStoreList : Oblelor.Admin.Api.AdminApiBaseJson<Oblelor.Api.Nothing, IEnumerable<StoreIdAndName>>
    {
        public const string QueryPath = "/admin/api/store/list";

        /// <summary>
        /// Permission.None lets any caller reach Process. The employee filter below is the only
        /// restriction.
        /// </summary>
        public AdminApiStoreList() : base(Pos.Shared.Permission.None, QueryPath) {}

        public override IEnumerable<StoreIdAndName> Process(Oblelor.Api.Nothing input)
        {
            // With no current employee, the ?? false rejects every store and the list is empty.
            // Only enabled stores are listed, online-visible ones first, then by name.
            return Db.Stores
                .Find()
                .Where(s=>Employee?.HasAccessToStore(s.Id)??false)
                .Where(s=>s.Enable)
                .OrderByDescending(s=>s.VisibleOnline) // by any stores the barcode belong to and nto provide the  store, we "hope" to sell online first
                .ThenBy(s=>s.Name)
                .Select(s=>new StoreIdAndName(s));
        }
    }

    /// <summary>
    /// An Id and Name of an Store
    /// </summary>
    public class StoreIdAndName
    {
        /// <summary>
        /// Store Id
        /// </summary>
        public int Id { set; get; }

        /// <summary>
        /// Store Name
        /// </summary>
        public string Name { set; get; }

        /// <summary>
        /// Constructor with store.
        /// </summary>
        /// <param name="store"></param>
        public StoreIdAndName(Store store)
        {
            Id = store.Id;
            // NameNotNull is used for the name.
            Name = store.NameNotNull;
        }
    }

}
