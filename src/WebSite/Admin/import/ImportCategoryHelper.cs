using System;
using System.Collections.Generic;
using Oblelor;
using Pos.Shared;

namespace WebSite.Admin.import
{
	public class ImportCategoryHelper
	{
		/// <summary>
		/// Case-insensitive map from category cache key to id, shared by all calls. Reset reloads
		/// it from the database.
		/// </summary>
		static Dictionary<string, int> _categoryCacheKey = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

		public static int GetCategory(string categoryName, CategoryType type, string categoryEn = null, int idCategoryParent = Category.RootId)
		{
			// A blank name returns 0 and creates nothing.
			if (string.IsNullOrWhiteSpace(categoryName))
				return 0;

			// Normalized before building the key, so the lookup matches keys from saved
			// categories.
			categoryName = Util.LowerCaseName(categoryName.Trim());
			var lookup = Category.GetCacheKeyByName(categoryName, idCategoryParent, type);
			if (_categoryCacheKey.TryGetValue(lookup, out var id))
				return id;

			// Create category
			var cat = new Category();
			cat.Active = true;
			cat.Type = type;
			cat.TitleFr = categoryName;
			if (!string.IsNullOrWhiteSpace(categoryEn))
				cat.TitleEn = Util.LowerCaseName(categoryEn);
			// Ref is set to the normalized French name.
			cat.Ref = categoryName;

			cat.IdParent = idCategoryParent;

			cat.Save();
			AddCategoryToCache(cat);

			return cat.Id;
		}

		/// <summary>
		/// Reset category cache and load all categories in it.
		/// </summary>
		public static void Reset(bool searchByName)
		{
			// Cleared first, so categories deleted from the database drop out of the cache.
			_categoryCacheKey.Clear();
			foreach (var c in GlobalDb.DefaultNotNull.Categories.Find())
			{
				AddCategoryToCache(c);
			}
		}

		static void AddCategoryToCache(Category category)
		{
			_categoryCacheKey[category.CacheKeyByName] = category.Id;
		}
	}
}
