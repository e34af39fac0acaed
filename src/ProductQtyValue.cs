/// <summary>
/// Holds a product id with a quantity and a decimal value.
/// </summary>
public class ProductQtyValue
{
	public int IdProduct;
	public int Qty;
	public decimal Value;
}
