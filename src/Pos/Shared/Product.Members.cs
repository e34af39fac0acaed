using System.Collections.Generic;
using System.Linq;
using Pos.Shared.Rpc;

namespace Pos.Shared
{
  public partial class Product
  {
    /// <summary>
    /// The shipping cost is set to ShippingCannotBeShipped: the product is only sold in store or for pickup.
    /// </summary>
    public bool CannotBeShipped => ShippingCost == ShippingCannotBeShipped;

    /// <summary>
    /// The categories of the product other than its default one, by their full title, separated by commas.
    /// </summary>
    public string CategoriesSecondaryStr
    {
      get
      {
        var titles = IdCategories.Where(id => id != IdCategoryDefault)
          .Select(id => Db.Categories.Get(id)?.GetTitleFull())
          .Where(t => !string.IsNullOrWhiteSpace(t));
        return string.Join(", ", titles);
      }
    }

    /// <summary>
    /// The suppliers of the product (supplier categories), separated by commas; null when it has none.
    /// </summary>
    public string CategorySupplierStr
    {
      get
      {
        var titles = IdCategorySuppliers.Select(id => Db.Categories.Get(id)?.Title)
          .Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        return titles.Count == 0 ? null : string.Join(", ", titles);
      }
    }

    /// <summary>
    /// The pictures of the categories of the product (parents included), each once.
    /// </summary>
    public IEnumerable<int> PhotosInherited
    {
      get
      {
        var pictures = new List<int>();
        foreach (int idCategory in IdCategoriesComplete)
        {
          var category = Db.Categories.Get(idCategory);
          if (category?.Pictures != null)
          {
            pictures.AddRange(category.Pictures);
          }
        }
        return pictures.Distinct();
      }
    }

    /// <summary>
    /// The videos of the categories of the product (parents included).
    /// </summary>
    public IEnumerable<Video> VideosInherited
    {
      get
      {
        var videos = new List<Video>();
        foreach (int idCategory in IdCategoriesComplete)
        {
          var category = Db.Categories.Get(idCategory);
          if (category?.Videos != null)
          {
            videos.AddRange(category.Videos);
          }
        }
        return videos;
      }
    }

    /// <summary>
    /// The quantity available online in every store that ships or lets pick up, with no order chosen.
    /// </summary>
    public decimal QtyAvailableOnline()
    {
      return QtyAvailableOnline((InternetOrder)null);
    }
  }
}
