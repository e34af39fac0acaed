namespace WebSite.Admin
{
	/// <summary>
	/// Two flags: module enabled, and whether creating is allowed.
	/// </summary>
	public class ModulePortfolioSettings
	{
		public bool Enable { get; set; }

		public bool CanCreate { get; set; }
	}
}
