using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api
{
    /// <summary>
    /// Derives from ApiObject rather than AdminApiBaseJson, so no employee or permission check runs
    /// before Process.
    /// </summary>
    public class AdminApiSupplier : ApiObject<Nothing, IEnumerable<AdminApiSupplier.SupplierResponse>>
    {
        public class SupplierResponse
        {
            public int Id;
            public string Title;
            public SupplierResponse(Pos.Shared.Category cat)
            {
                Id = cat.Id;
                Title = cat.Title;
            }
        }
        public AdminApiSupplier() : base("admin/api/suppliers")
        {
        }

        public override IEnumerable<SupplierResponse> Process(Nothing input)
        {
            var suppliers = Db.Categories.FindByType(CategoryType.Supplier);
            // Select is lazy; the categories are mapped when the result is enumerated.
            return suppliers.Select(c => new SupplierResponse(c));
        }
    }
}
