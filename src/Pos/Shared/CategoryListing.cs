namespace Pos.Shared
{
	/// <summary>
	/// Represents available sorting settings for product (public search) lists.
	/// </summary>
	public enum CategoryListing
	{
		/// <summary>
		/// SubCategory is 0, the value an unset CategoryListing field takes.
		/// </summary>
		SubCategory,
		ParentCategory,
		GrandParentCategory,
		Smart,
		SmartInverted
	}
}
