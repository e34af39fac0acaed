using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Pos.Shared;

namespace Oblelor.Admin.Api
{
 /// <summary>
 /// Parses product filters from the query string; an empty set places no restriction.
 /// </summary>
 public class FilterOption
 {
  private readonly DatabaseAttribut _dbAttribut;
  public HashSet<int> BrandsFilter;
  public HashSet<int> SuppliersFilter;
  public HashSet<int> CatsFilter;
  public HashSet<int> StoresFilter;
  public int IdAttrib1;
  public HashSet<ushort> AttribValues1;
  public int IdAttrib2;
  public HashSet<ushort> AttribValues2;
  public bool IsSaleOnlineOnly;

  private Attribut _attrib1;
  private Attribut _attrib2;

  public FilterOption(DatabaseAttribut dbAttribut, NameValueCollection queryString, Employee employee)
  {
   _dbAttribut = dbAttribut;
   BrandsFilter = Util.ParseHash(queryString["brands"]);
   SuppliersFilter = Util.ParseHash(queryString["suppliers"]);
   CatsFilter = Util.ParseHash(queryString["cat"]);
   StoresFilter = Util.ParseHash(queryString["stores"]);
   // For an employee limited to some stores, no requested store means all accessible active
   // stores; otherwise disallowed stores are removed. A null employee or one with access to all
   // stores keeps the request as is.
   if (employee != null && !employee.HasAcessToAllStores)
   {
    if (StoresFilter.Count == 0)
    {
     StoresFilter = new HashSet<int>(dbAttribut.Db.Stores.ActiveStores.Select(s => s.Id).Where(employee.HasAccessToStore));
    }
    else
    {
     StoresFilter.RemoveWhere(s => employee.HasAccessToStore(s) == false);
    }
   }

   IdAttrib1 = Util.StrToInt(queryString["attrib1"]);
   AttribValues1 = Util.ParseHash<ushort>(queryString["attribValues1"]);
   IdAttrib2 = Util.StrToInt(queryString["attrib2"]);
   AttribValues2 = Util.ParseHash<ushort>(queryString["attribValues2"]);
   IsSaleOnlineOnly = Util.StrToBool(queryString["isSaleOnlineOnly"]);
  }

  public FilterResult FilterList(IEnumerable<Product> products)
  {
   var result = new FilterResult();
   foreach (var product in products)
   {
    // Security-deposit and gift-card products go to IgnoredProducts and are neither matched nor
    // counted as filtered.
    if (product.Code == "DepotSecurite" || product.IsGiftCard)
    {
     result.IgnoredProducts.Add(product.Id);
    }
    else if (IsFiltered(product))
    {
     // Set only when at least one product was excluded.
     result.FilterApplied = true;
    }
    else
    {
     result.MatchingProducts.Add(product);
    }
   }
   return result;
  }

  public Attribut Attrib1
  {
   get
   {
    // Looks up the attribute on every call while the id is non-zero; an id that does not resolve
    // is reset to 0, so later calls return null without a lookup.
    if (IdAttrib1 == 0) return _attrib1;
    _attrib1 = _dbAttribut.Cache(IdAttrib1);
    if (_attrib1 == null)
    {
     IdAttrib1 = 0;
     return null;
    }

    return _attrib1;
   }
  }

  public Attribut Attrib2
  {
   get
   {
    // Same rule as Attrib1: an id that does not resolve is reset to 0.
    if (IdAttrib2 == 0) return _attrib2;

    _attrib2 = _dbAttribut.Cache(IdAttrib2);
    if (_attrib2 == null)
    {
     IdAttrib2 = 0;
     return null;
    }

    return _attrib2;
   }
  }

  public bool IsEmpty => Attrib1 == null && Attrib2 == null && BrandsFilter == null && SuppliersFilter == null && CatsFilter == null && StoresFilter == null;

  public bool IsFiltered(Product product)
  {
   // Brand must match exactly; suppliers and categories need at least one value in common.
   if (BrandsFilter?.Count > 0 && BrandsFilter.Contains(product.IdCategoryBrand) == false) return true;
   if (SuppliersFilter?.Count > 0 && SuppliersFilter.Intersect(product.DistributorsEffective).Any() == false) return true;
   if (CatsFilter?.Count > 0 && CatsFilter.Intersect(product.IdCategoriesComplete).Any() == false) return true;
   if (Attrib1 != null)
   {
    // With no values given, the product only needs the attribute set; otherwise any shared value
    // matches.
    if (AttribValues1 == null || AttribValues1.Count == 0)
    {
     if (product.IsAttributSet(Attrib1) == false) return true;
    }
    else
    {
     var match = product.GetAttribValuesComplete(Attrib1);
     if (match == null || match.Intersect(AttribValues1).Any() == false) return true;
    }
   }

   if (Attrib2 != null)
   {
    if (AttribValues2 == null || AttribValues2.Count == 0)
    {
     if (product.IsAttributSet(Attrib2) == false) return true;
    }
    else
    {
     var match = product.GetAttribValuesComplete(Attrib2);
     if (match == null || match.Intersect(AttribValues2).Any() == false) return true;
    }
   }

   return false;
  }
 }

 /// <summary>
 /// Outcome of FilterList: matches, ignored ids, and whether any product was excluded.
 /// </summary>
 public class FilterResult
 {
  public bool FilterApplied;
  public HashSet<int> IgnoredProducts = new HashSet<int>();
  public List<Product> MatchingProducts = new List<Product>();
 }
}
