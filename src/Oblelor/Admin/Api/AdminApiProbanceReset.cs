using System;
using Oblelor.Api;
using Pos.Shared;
using Oblelor.Modules.Probance;

namespace Oblelor.Admin.Api
{
    public class AdminApiProbanceReset : AdminApiBaseJson<Nothing, Nothing>
    {
        public AdminApiProbanceReset() : base(Permission.TechSupport, Url)
        {

        }
        public const string Url = "admin/api/probance/reset";

        /// <summary>
        /// Sets LastExport to DateTime.MinValue and saves it. Only employees with TechSupport reach
        /// this.
        /// </summary>
        public override Nothing Process(Nothing input)
        {
            new ProbanceSettings(Settings)
            {
                LastExport = DateTime.MinValue
            }.Save();

            return new Nothing();
        }
    }
}
