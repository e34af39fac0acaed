namespace Oblelor.Api.Web
{
    public class ApiWebWidgetBoxRequest
    {
        /// <summary>
        /// 2 selects the second box set; any other value selects the first.
        /// </summary>
        public int Id { get; set; }
    }

}
