namespace Pos.Shared
{
  /// <summary>
  /// Instance forms of the WebSite.Sql parameter helpers.
  /// </summary>
  public static class SqlExt
  {
    /// <summary>
    /// Zero is stored as NULL.
    /// </summary>
    public static object ToDbNull(this int value)
    {
      return WebSite.Sql.ToDbNull(value);
    }

    /// <summary>
    /// Zero is stored as NULL.
    /// </summary>
    public static object ToDbNull(this decimal value)
    {
      return WebSite.Sql.ToDbNull(value);
    }

    /// <summary>
    /// Null or empty is stored as NULL; longer text is cut to maxLength.
    /// </summary>
    public static object ToDbNull(this string value, int maxLength = int.MaxValue)
    {
      return WebSite.Sql.ToDbNull(value, maxLength);
    }

    /// <summary>
    /// Null gives an empty text (NOT NULL columns); longer text is cut to maxLength.
    /// </summary>
    public static object ToString(this string value, int maxLength)
    {
      return WebSite.Sql.ToString(value, maxLength);
    }
  }
}
