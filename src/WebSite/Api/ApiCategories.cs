using Oblelor;
using Oblelor.Api;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

namespace WebSite.Api
{
  /// <summary>
  /// Category tree from the root, keeping only Normal categories that are visible online and
  /// allowed for the session's groups.
  /// </summary>
  public class ApiCategories : ApiEcommerce<ApiCategories.ApiCategoriesOptions, IEnumerable<ApiCategories.CategoryData>>
  {
    public ApiCategories() : base("Api/Categories")
    {

    }

    public class ApiCategoriesOptions
    {
      /// <summary>
      /// When true, categories without active products or subcategories are kept.
      /// </summary>
      public bool All;
      /// <summary>
      /// Level 1 returns only the root's direct children, and each further level adds one depth of
      /// SubCategories. Values of 0 or below behave like 1.
      /// </summary>
      public int Level = 1;
    }

    protected override IEnumerable<CategoryData> Execute(ApiCategoriesOptions options, IEcommerceSession session)
    {
      return GetCategories(options, session.GetIdGroups());
    }

    private static List<CategoryData> GetSubCategories(Pos.Shared.Category start, int level, bool isAllProduct, HashSet<int> idGroups)
    {
      List<CategoryData> output = new List<CategoryData>();
      // A null start gives an empty list, but a category with no kept children gives null.
      if (start == null)
      {
        return output;
      }

      IEnumerable<Pos.Shared.Category> children = start.GetChildren(false);
      if (!isAllProduct)
      {
        children = children.Where(c => c.HasActiveProductsOrSubCategories());
      }

      foreach (Pos.Shared.Category sub in children)
      {
        if (sub.Type != Pos.Shared.CategoryType.Normal)
        {
          continue;
        }

        if (!sub.IsVisibleOnline) continue;

        // A category with no group rules is visible to everyone.
        if (!(sub.VisibilityByGroup?.CanView(idGroups) ?? true)) continue;

        CategoryData category = new CategoryData(sub);

        if (level > 0)
        {
          category.SubCategories = GetSubCategories(sub, level - 1, isAllProduct, idGroups);
        }


        output.Add(category);
      }

      // Null rather than an empty list, so a leaf's SubCategories is left out of the JSON.
      if (output.Count == 0)
      {
        return null;
      }
      return output;
    }

    [DataContract]
    public class CategoryData
    {
      [DataMember] public int Id;
      [DataMember(EmitDefaultValue = false)] public string Title;
      [DataMember(EmitDefaultValue = false)] public string Url;
      [DataMember(EmitDefaultValue = false)] public string UrlImage;
      [DataMember(EmitDefaultValue = false)] public List<CategoryData> SubCategories;

      public CategoryData()
      {

      }

      public CategoryData(Pos.Shared.Category cat)
      {
        Id = cat.Id;
        Title = cat.Title;
        Url = cat.GetUrl();
        UrlImage = cat.GetImageUrl();
      }
    }

    public static List<CategoryData> GetCategories(ApiCategoriesOptions options, HashSet<int> idGroups)
    {
      // Level is shifted down by one: Level=2 gives the recursion level 1, meaning top categories
      // plus one layer of children.
      return GetSubCategories(GlobalDb.DefaultNotNull.Categories.GetRoot(), options.Level - 1, options.All, idGroups);
    }
  }
}
