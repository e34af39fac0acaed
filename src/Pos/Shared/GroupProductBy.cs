namespace Pos.Shared
{
    /// <summary>
    /// How products are grouped (into one listing entry or one report line).
    /// </summary>
    public enum GroupProductBy
    {
        None = 0,
        Single = 1,
        Code = 2,
        ParentProductCode = 3,
        Description = 4,
    }
}
