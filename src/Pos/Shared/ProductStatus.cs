/*
 * Product sale states; an unset value defaults to Active, the zero member.
 */
namespace Pos.Shared
{
    public enum ProductStatus
    {
        Active,
        Inactive,
        SpecialOrder,
        Liquidation,
        BO,
        Seasonal,
        NotForSale
    }
}
