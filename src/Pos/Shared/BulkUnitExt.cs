namespace Pos.Shared
{
  /// <summary>
  /// Bulk units: weights are normalized to grams, volumes to millilitres, pieces by the product's conversion (grams per piece).
  /// </summary>
  public static class BulkUnitExt
  {
    private const decimal GramsPerPound = 453.59237m;

    /// <summary>
    /// The abbreviation shown after a quantity ("kg", "ml", "lb"); empty for units that are counted.
    /// </summary>
    public static string ToText(this BulkUnit unit)
    {
      switch (unit)
      {
        case BulkUnit.G:
        case BulkUnit.Grm:
          return "g";
        case BulkUnit.Kg:
          return "kg";
        case BulkUnit.Ml:
          return "ml";
        case BulkUnit.Litre:
          return "L";
        case BulkUnit.Pound:
          return "lb";
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// The volume in grams (weights), millilitres (volumes) or, for counted units, times the conversion.
    /// </summary>
    public static decimal NormalizedVolume(decimal volume, BulkUnit unit, decimal bulkConversion)
    {
      switch (unit)
      {
        case BulkUnit.G:
        case BulkUnit.Grm:
        case BulkUnit.Ml:
          return volume;
        case BulkUnit.Kg:
        case BulkUnit.Litre:
          return volume * 1000m;
        case BulkUnit.Pound:
          return volume * GramsPerPound;
        case BulkUnit.None:
          return volume;
        default:
          return volume * bulkConversion;
      }
    }

    /// <summary>
    /// The price of quantity units of targetUnit, for a price given for volume units of unit: 5$ for 500 g gives 1$ per 100 g.
    /// </summary>
    public static decimal Convert(decimal price, decimal volume, BulkUnit unit, decimal quantity, BulkUnit targetUnit)
    {
      var volumeNormalized = NormalizedVolume(volume, unit, 1);
      var quantityNormalized = NormalizedVolume(quantity, targetUnit, 1);
      return Util.SafeDivision(price, volumeNormalized) * quantityNormalized;
    }
  }
}
