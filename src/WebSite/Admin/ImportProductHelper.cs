using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Oblelor;
using Oblelor.Database;
using HtmlAgilityPack;
using Pos.Shared;
using Util = Pos.Shared.Util;

namespace WebSite.Admin
{
	public static class ImportProductHelper
	{
		/// <summary>
		/// Filled lazily and shared by every caller until ResetCache clears them. Entries are never
		/// reloaded otherwise.
		/// </summary>
		static Dictionary<string, Category> _categoryLookup2Level;
		static Dictionary<string, Category> _brandLookup;
		static Dictionary<string, Attribut> _attributsLookup;

		/// <summary>
		/// 2024-04-08: this method is services by keeping the math simple, no work on rounding to big
		/// multiple than deciamal unit.
		/// 
		/// Return a list of product with an updated quantity.
		/// </summary>
		public static IEnumerable<Product> SetTotalInventory(IEnumerable<Product> productsSameGroup, int totalInventory, int idStore)
		{
			var remainQuantity = (decimal)totalInventory;
			var productToUpdate = new List<Product>();

			// Largest volume first, so whole large units are filled before smaller ones take the
			// remainder. Example: total 2500 with volumes 1000 and 250 gives 2 units (2000 used),
			// then 2 units of 250. A product sold by weight keeps the fraction, so it uses up all
			// of the remainder.
			foreach (var p in productsSameGroup.OrderByDescending(p => p.VolumeNormalized))
			{
				var inventory = p.GetInventoryForStore(idStore);
				var vol = p.VolumeNormalized;
				// A zero volume counts as one, so the division cannot throw.
				if (vol == Decimal.Zero) vol = Decimal.One;

				var manyUnit = remainQuantity / vol;

				if (!p.SaleByWeight) manyUnit = Math.Floor(manyUnit);

				// Only products whose quantity changed are returned; their inventory is updated in
				// memory only.
				if (inventory.Qty != manyUnit)
				{
					inventory.Qty = manyUnit;
					productToUpdate.Add(p);
				}

				// Remove from remaining quantity
				remainQuantity -= vol * manyUnit;
			}
			
			return productToUpdate;
		}

		public class CodeBarcode
		{
			public string Code, Barcode;
		}

		/// <summary>
		/// This function add some validation to make sure the barcode is less mixed with the code and vice versa.
		/// </summary>
		public static CodeBarcode UnmixedCodeBarcode(string code, string barcode = null)
		{
			if (!string.IsNullOrWhiteSpace(barcode) && barcode != null)
			{
				// Letters or six characters or fewer look like a code, but the value only moves
				// when the code is empty.
				if (barcode.Any(char.IsLetter) || barcode.Length <= 6)
				{
					// it's probably a code
					if (string.IsNullOrWhiteSpace(code))
					{
						code = barcode;
						barcode = null;
					}
				}
			}

			// Same value in both fields: keep it as barcode when StrToInt64 gives non-zero,
			// otherwise keep it as code.
			if (code != null && barcode == code)
			{
				if (Util.StrToInt64(barcode) != 0) code = null;
				else barcode = null;
			}

			// A numeric code of 11 or more characters with no barcode becomes the barcode.
			if (Util.StrToInt64(code) != 0 && code.Length >= 11 && string.IsNullOrWhiteSpace(barcode))
			{
				barcode = code;
				code = null;
			}

			// Replace last 5 characters with *
			if (barcode != null && barcode.Length == 11 && barcode.EndsWith("00000"))
			{
				// Example: "12345600000" becomes "123456*".
				barcode = barcode.Substring(0, barcode.Length - 5) + "*";
			}
			
			return new CodeBarcode()
			{
				Code = code,
				Barcode = barcode
			};
		}

		/// <summary>
		/// Destroy the cache of categories, brands, attributes.
		/// </summary>
		public static void ResetCache()
		{
			_categoryLookup2Level = null;
			_brandLookup = null;
			_attributsLookup = null;
		}

		static string CategoryLookup2GetKey(string category, string subCategory = null)
		{
			// Example: "Fruits-Apples". With no subcategory the key is "Fruits-".
			return category + "-" + subCategory;
		}

		/// <summary>
		/// Create a single parent with his subcategory or get the existing one.
		/// </summary>
		public static Category GetCategoryOrCreated(string category, string subCategory = null)
		{
			var db = GlobalDb.DefaultNotNull;
			
			// A blank category maps to the root.
			if (string.IsNullOrWhiteSpace(category)) return db.Categories.GetRoot();

			category = category.Trim();

			subCategory = subCategory?.Trim();

			var key = CategoryLookup2GetKey(category, subCategory);
			
			// Keys compare exactly, so different casing misses here and falls through to the
			// case-insensitive scan below.
			if (_categoryLookup2Level == null)
				_categoryLookup2Level = new Dictionary<string, Category>();

			if (_categoryLookup2Level.TryGetValue(key, out var cat))
				return cat;
			
			// Check in db
			foreach (var c in db.Categories.GetRoot().GetChildren())
			{
				_categoryLookup2Level[CategoryLookup2GetKey(c.Title)] = c;
				if (c.Title.Equals(category, StringComparison.CurrentCultureIgnoreCase))
				{
					if (string.IsNullOrWhiteSpace(subCategory))
					{
						return c;
					}

					foreach (var sub in c.GetChildren(false))
					{
						_categoryLookup2Level[CategoryLookup2GetKey(c.Title, sub.Title)] = sub;
						if (sub.Title.Equals(subCategory, StringComparison.CurrentCultureIgnoreCase))
						{
							_categoryLookup2Level[key] = sub;
							return sub;
						}
					}

					// The parent exists but has no matching child, so the subcategory is created
					// under it.
					var subCat = new Category()
					{
						Active = true,
						Type = CategoryType.General,
						IdParent = c.Id,
						TitleFr = subCategory
					};
					subCat.Save();
					_categoryLookup2Level[key] = subCat;
					return subCat;
				}
			}

			// No root child matched, so the parent is created, and the child too when one is
			// given.
			var cat1 = new Category()
			{
				Active = true,
				Type = CategoryType.General,
				IdParent = Category.RootId,
				TitleFr = category
			};
			cat1.Save();
			_categoryLookup2Level[CategoryLookup2GetKey(category)] = cat1;

			// No subcategory, return parent
			if (string.IsNullOrWhiteSpace(subCategory)) return cat1;
			
			// Create new subcategory
			var subCat1 = new Category()
			{
				Active = true,
				Type = CategoryType.General,
				IdParent = cat1.Id,
				TitleFr = subCategory
			};
			subCat1.Save();
			_categoryLookup2Level[key] = subCat1;

			return subCat1;
		}

		public static Category GetBrand(string s)
		{
			// A blank name returns null.
			if (string.IsNullOrWhiteSpace(s)) return null;

			if (_brandLookup == null)
			{
				// Case-insensitive and loaded once from all brand categories. An unknown name
				// creates and saves a new brand under the root.
				_brandLookup = new Dictionary<string, Category>(StringComparer.CurrentCultureIgnoreCase);
				foreach (var b in GlobalDb.DefaultNotNull.Categories.FindByType(CategoryType.Brand))
				{
					_brandLookup[b.Title] = b;
				}
			}

			if (!_brandLookup.TryGetValue(s, out var brand))
			{
				brand = new Category();
				brand.Active = true;
				brand.TitleFr = s;
				brand.Type = CategoryType.Brand;
				brand.IdParent = Category.RootId;
				brand.Save();

				_brandLookup[s] = brand;
			}

			return brand;
		}

		public static BulkUnit ParseUnit(string unitStr)
		{
			if (string.IsNullOrWhiteSpace(unitStr))
				return BulkUnit.None;

			// Case and surrounding spaces are ignored. Blank gives None; any unrecognized text
			// gives Unit.
			switch (unitStr.ToLower().Trim())
			{
				case "kg": return BulkUnit.Kg;
				case "gr":
				case "g": return BulkUnit.Grm;
				case "ml": return BulkUnit.Ml;
				case "liter":
				case "litre":
				case "l": return BulkUnit.Litre;
				case "lb":
				case "livre":
				case "lbs": return BulkUnit.Pound;
			}

			return BulkUnit.Unit;
		}

		public static Tuple<Attribut, AttributValue> GetAttrib(string attribName, string attribValue, bool matrix)
		{
			// A blank name or value returns null, so AddAttrib leaves the product unchanged.
			if (string.IsNullOrWhiteSpace(attribName) || string.IsNullOrWhiteSpace(attribValue))
				return null;

			if (_attributsLookup == null)
			{
				// Keyed by French name; attributes without one are not indexed and can be created
				// again.
				_attributsLookup = new Dictionary<string, Attribut>(StringComparer.CurrentCultureIgnoreCase);
				foreach (var att in GlobalDb.DefaultNotNull.Attributs.Find())
				{
					if (att.NameFr != null)
						_attributsLookup[att.NameFr] = att;
				}
			}

			if (!_attributsLookup.TryGetValue(attribName, out var attr))
			{
				attr = new Attribut(GlobalDb.DefaultNotNull);
				attr.NameFr = attribName;
				attr.SortingAutomatic = true;
				// Matrix flags apply only when the attribute is created here; an existing
				// attribute keeps its flags.
				if (matrix)
				{
					attr.IsMatrix = true;
					attr.AddToDescription = true;
					attr.FilterProductPage = true;
					attr.FilterLeftMenu = true;
				}
				attr.Save();
				_attributsLookup[attr.NameFr] = attr;
			}

			if (attr.Values == null) attr.Values = new List<AttributValue>();

			// Matched case-insensitively on the French title. A new value is added, and the whole
			// attribute is saved.
			var attrValue = attr.Values.FirstOrDefault(v => v.TitleFr?.Equals(attribValue, StringComparison.CurrentCultureIgnoreCase) == true);

			if (attrValue == null)
			{
				attrValue = new AttributValue()
				{
					TitleFr = attribValue
				};
				attr.Values.Add(attrValue);
				attr.Save();
			}

			return new Tuple<Attribut, AttributValue>(attr, attrValue);
		}

		public static void AddAttrib(Product product, string attribName, string attribValue, bool isMatrix = false)
		{
			var tuple = GetAttrib(attribName, attribValue, isMatrix);
			if (tuple == null) return;
			product.AttributAdd(tuple.Item1.Id, tuple.Item2.Id);
		}

		public static int AddImageToProduct(Product p, string urlImage)
		{
			if (string.IsNullOrWhiteSpace(urlImage)) return 0;
			// Download and upload errors propagate to the caller. A blank URL returns 0 and adds
			// no picture.
			var bytes = new WebClient().DownloadData(urlImage);
			var idImage = ImageUpload.UploadImage(bytes, true, Images.Type.Product);
			p.AddPicture(idImage);
			return idImage;
		}

		public static int AddImageToProductFromPath(Product p, string path)
		{
			if (string.IsNullOrWhiteSpace(path)) return 0;
			// Read and upload errors propagate. A blank path returns 0.
			var bytes = System.IO.File.ReadAllBytes(path);
			var idImage = ImageUpload.UploadImage(bytes, true, Images.Type.Product);
			p.AddPicture(idImage);
			return idImage;
		}
	}

	public class Link
	{
		public Bilingual Title;
		public Bilingual Url;

		/// <summary>
		/// Markup expects a links list whose items have Url and Title.
		/// </summary>
		public const string DefaultTemplate = "<div class=\"row\">\r\n\t<div v-for=\"l in links\" class=\"col-12 col-sm-6 col-md-4\">\r\n\t<a :href=\"l.Url\" class=\"link\">{{l.Title}}</a>\r\n\t</div>\r\n</div>\r\n";
	}

	public class PatchResponse : IWebSocketMessageType
	{
		public bool Success;
		public int PatchNumber;
		public List<UserMessage> Messages;

		public string Type => "Patch";
	}
}
