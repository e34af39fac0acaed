using System.Linq;
using System.Collections.Generic;
using Pos.Shared;
using WebSite;
using WebSite.Models;
using static WebSite.Models.HomePageSetting;

namespace Oblelor.Api.Web
{
    public class ApiWebWidgetBox : ApiObject<ApiWebWidgetBoxRequest, BoxesApi>
    {
        private readonly HomePageSetting _homePageSetting;
        private readonly Settings settings = Pos.Shared.Settings.Current;

        public ApiWebWidgetBox() : base("/api/widget-box/")
        {
            // Settings are parsed once per instance. Blank or null results fall back to a default,
            // so GetTitle needs no null check on _homePageSetting.
            var setting = settings.HomePageSettings;
            if(!string.IsNullOrWhiteSpace(setting))
                _homePageSetting = Util.DeSerializedJson<HomePageSetting>(setting);
            if(_homePageSetting == null)
                _homePageSetting = new HomePageSetting();
        }



        public override BoxesApi Process(ApiWebWidgetBoxRequest input)
        {
            ModuleName name = ModuleName.boxes;
            // Id 2 selects the second box set; any other id, including 0, selects the first.
            if (input.Id == 2)
                name = ModuleName.boxes2;

            var boxesApi = new BoxesApi();

            var boxes = GetBoxes(name);

            // With no boxes configured, an empty BoxesApi with null Title and Boxes is returned.
            if (boxes != null)
            {
                boxesApi.Title = GetTitle(name);
                // Only boxes for the current language are kept.
                boxesApi.Boxes = boxes.Where(b => b.Lang == Culture.Lang).ToList();

            }


            return boxesApi;

        }

        private List<InfoBox> GetBoxes(ModuleName moduleName)
        {
            string boxes = null;

            if (moduleName == ModuleName.boxes)
            {
                boxes = settings.InfoBoxes;
            }
            else if (moduleName == ModuleName.boxes2)
            {
                boxes = settings.InfoBoxes2;
            }

            if (string.IsNullOrWhiteSpace(boxes))
                return null;

            return Util.DeSerializedJson<List<InfoBox>>(boxes);

        }

        private string GetTitle(ModuleName moduleName)
        {
            var nameModule = moduleName.ToString();

            var module = _homePageSetting.Modules?
                                .FirstOrDefault(m => m.Name == nameModule);

            // Without a module entry the title is null.
            if (module == null)
                return null;
            
            return module.Title.ToString();
        }
    }
}
