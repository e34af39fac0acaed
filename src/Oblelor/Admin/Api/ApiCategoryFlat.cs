using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api
{
    public class ApiCategoryFlat : AdminApiBaseJson<Nothing, IEnumerable<ApiCategoryFlat.IdTitle>>
    {
        public class IdTitle
        {
            public int Id;
            public string Title;
            public IdTitle(Category c)
            {
                Id = c.Id;
                Title = c.GetTitleFull(null);
            }
        }

        /// <summary>
        /// Permission.Free: this answers with no signed-in employee.
        /// </summary>
        public ApiCategoryFlat() : base(Permission.Free, "/admin/api/category/flatmode")
        {
        }

        public override IEnumerable<IdTitle> Process(Nothing input)
        {
            // Sorted by the same full title that goes into Title. GetTitleFull runs twice per
            // category.
            return Db.Categories.FindByType(CategoryType.Store).OrderBy(c => c.GetTitleFull(null)).Select(c => new IdTitle(c));
        }
    }
}
