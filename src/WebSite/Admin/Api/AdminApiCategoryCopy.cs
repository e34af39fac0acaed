/*
 * Copies the products of one category from another company's database into the current one, and
 * returns how many it added. Reads and saves all go through the shared static
 * Sql.SqlConnectionString, so the code keeps switching it between the source catalog, the
 * OblelorAdmin catalog and the destination, and the order of those switches decides which database
 * each call reaches. It first loads what the destination already holds, keyed by source ids, so
 * existing products, images, categories and attributes are reused rather than duplicated. For each
 * selected product it remaps the image, category and attribute ids, creating any that are missing,
 * and then saves the product.
 */
using Oblelor;
using Oblelor.Api;
using Oblelor.Database;
using Pos.Shared;
using static Pos.Shared.Images;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;

namespace WebSite.Admin.Api
{

    public class AdminApiCategoryCopy : ApiBaseJson
    {
        /// <summary>
        /// Filled once from the destination Images table: image md5 to destination id, so an image
        /// with the same content is reused instead of uploaded again.
        /// </summary>
        Dictionary<string, int> destinationImagesMd5ToId = new Dictionary<string, int>();
        /// <summary>
        /// Source product id (the destination's IdReference) to destination product id;
        /// ImportProduct skips any source product found here.
        /// </summary>
        Dictionary<int, int> _productsPresent = new Dictionary<int, int>();
        /// <summary>
        /// Key is a category Ref, which holds the source category id as a string; CopyCategory adds
        /// each category it saves, so a category shared by several products is created only once.
        /// </summary>
        Dictionary<string, int> _destinationCatRefToId = new Dictionary<string, int>();
        /// <summary>
        /// Source attribute id (ImportRef) to destination attribute id, extended by CopyAttrib as
        /// attributes are created.
        /// </summary>
        Dictionary<int, int> _destinationAttribRefToId = new Dictionary<int, int>();
        public override string HandlerPath => "admin/api/category/copy";

        private string _databaseName;

        /// <summary>
        /// Root folder of the source company's image files, read from the companies table; it stays
        /// null if that lookup fails, and CopyImage then returns 0 for every image.
        /// </summary>
        private string _sourcePath;

        string _connectionStringDestination;
        string _connectionStringSource;

        public AdminApiCategoryCopy() : base(true)
        {
        }

        /// <summary>
        /// Expects the query values database (source catalog name) and idCat; the result is a
        /// one-item tuple holding the count of products imported.
        /// </summary>
        public override object _ProcessRequest(HttpContext context)
        {
            if (!SessionVariable.HasPermission(Permission.ProductEdit))
            {
                return new GenericError("Permission AdminApiCategoryCopy");
            }

            BroadcastWebsocket("Copy of category");

            try
            {
                _databaseName = context.Request.QueryString["database"];

                if (string.IsNullOrEmpty(_databaseName))
                    return new GenericError("Database source not found");

                // Text that does not parse becomes 0 and is rejected below; idCat 1 stands for all
                // products.
                int idCat = Pos.Shared.Util.StrToInt(context.Request.QueryString["idCat"], 0);

                if (idCat == 0)
                    return new GenericError("Category source not found");

                // Clears the shared connection string, then reads it back as the destination
                // connection used for the rest of the request.
                Sql.SqlConnectionString = null;
                _connectionStringDestination = Sql.SqlConnectionString;
                // Same server and credentials as the destination, with only the catalog switched
                // to the requested database.
                _connectionStringSource = new SqlConnectionStringBuilder(_connectionStringDestination) { InitialCatalog = _databaseName }.ConnectionString;

                // Points at the OblelorAdmin catalog by replacing the current database name inside
                // the connection string, to look up the source company's folder.
                Sql.SqlConnectionString = _connectionStringDestination.Replace(Sql.DatabaseName, "OblelorAdmin");
                // Any error here is ignored and leaves _sourcePath null, so products are still
                // copied, but without images.
                try
                {
                    using (var cn = Sql.GetConnection())
                    {
                        using (var cmd = new SqlCommand("select folder from companies where [database] = @database", cn))
                        {
                            cmd.Parameters.AddWithValue("@database", (object)_databaseName ?? DBNull.Value);
                            _sourcePath = (string)cmd.ExecuteScalar();
                        }
                    }
                }
                catch (Exception e) { }

                Sql.SqlConnectionString = _connectionStringSource;

                // Switches to the destination itself to load the existing data.
                GetWhatWeHaveFromDestinationDb();

                var importCount = 0;

                // Switches back to the source and flushes the product caches so FindAll reads
                // source rows, not entries cached from the destination.
                Sql.SqlConnectionString = _connectionStringSource;

                Db.Products.CacheFlush();
                Pos.Shared.Product.CacheRemoveAll();

                var products = Pos.Shared.Product.FindAll(true);
                // For any id other than 1, keeps products whose full category list contains it,
                // e.g. idCat 12 keeps a product filed under 12 or one of its subcategories' chains
                // that include 12.
                if (idCat != 1)
                {
                    products = products.Where(p => p.IdCategoriesComplete.Contains(idCat)).ToList();
                }

                // Saves go to the destination; the Copy methods switch to the source themselves
                // when they need it.
                Sql.SqlConnectionString = _connectionStringDestination;

                foreach (var product in products)
                {
                    if (ImportProduct(product))
                        importCount++;
                }

                // Empties the whole ASP.NET cache so later requests see the imported products,
                // categories and attributes.
                foreach (DictionaryEntry i in HttpContext.Current.Cache)
                {
                    HttpContext.Current.Cache.Remove((String)i.Key);
                }

                return new Tuple<int>(importCount);
            }
            catch (Exception e)
            {
                ExceptionLog.Log("error in copy product", e);
                throw;
            }
            finally
            {
                // Whatever happens, the shared connection string is left pointing at the
                // destination.
                Sql.SqlConnectionString = _connectionStringDestination;
            }
        }

        /// <summary>
        /// Returns false for a product already imported. The remapping must run while the product
        /// still holds its source ids. The old id is stored in IdReference, which a later run reads
        /// to skip this product.
        /// </summary>
        bool ImportProduct(Pos.Shared.Product product)
        {
            if (_productsPresent.ContainsKey(product.Id))
                return false;

            CopyImage(product);

            CopyCategory(product);

            CopyAttrib(product);

            CopyInventory(product);

            Sql.SqlConnectionString = _connectionStringDestination;
            product.IdReference = product.Id;
            product.Id = 0;
            product.Save();

            return true;
        }

        /// <summary>
        /// Stores the first inventory entry under the current store's key as well, e.g. {3: inv}
        /// becomes {3: inv, IdStore: inv}; an empty dictionary stores null under IdStore.
        /// </summary>
        void CopyInventory(Pos.Shared.Product product)
        {
            if (product.Inventories != null)
            {
                product.Inventories[Settings.IdStore] = product.Inventories.Values.FirstOrDefault();
            }
        }

        private void GetWhatWeHaveFromDestinationDb()
        {
            Sql.SqlConnectionString = _connectionStringDestination;

            using (var cn = Sql.GetConnection())
            {
                using (var cmd = new SqlCommand("select id, md5 from [Images] (nolock)", cn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // If two images share an md5, the last id read wins.
                            destinationImagesMd5ToId[Sql.DbNullToString(reader[1])] = Sql.DbNullToInt(reader[0]);
                        }
                    }
                }
            }
            BroadcastWebsocket("Images présentes: " + destinationImagesMd5ToId.Count);

            // ToDictionary throws if two destination products share an IdReference; products with
            // IdReference 0 were not imported and are left out.
            _productsPresent = Pos.Shared.Product.FindAll(true)
                .Where(p => p.IdReference != 0)
                .ToDictionary(p => p.IdReference, p => p.Id);
            BroadcastWebsocket("Produits présents: " + _productsPresent.Count);

            foreach (var category in Db.Categories.Find())
            {
                // A null Ref marks a category that was not imported, so it cannot match a source
                // id.
                if (category.Ref == null)
                    continue;

                _destinationCatRefToId[category.Ref] = category.Id;
            }

            BroadcastWebsocket("catégorie présentes: " + _destinationCatRefToId.Count);

            foreach (var attrib in Db.Attributs.Find())
            {
                if (attrib.ImportRef == 0)
                    continue;

                _destinationAttribRefToId[attrib.ImportRef] = attrib.Id;
            }

            BroadcastWebsocket("attribut présentes: " + _destinationAttribRefToId.Count);
        }

        /// <summary>
        /// Progress messages go out on the CategoryCopy channel without an identification.
        /// </summary>
        void BroadcastWebsocket(string msg)
        {
            WebSocketServerAdmin.Broadcast("CategoryCopy", null, msg);
        }

        void BroadcastWebsocket(string identification, string msg)
        {
            WebSocketServerAdmin.Broadcast("CategoryCopy", identification, msg);
        }

        #region Image
        /// <summary>
        /// A failed image copy is reported over the websocket, and the picture is dropped (set to
        /// 0) so the product itself is still imported.
        /// </summary>
        void CopyImage(Pos.Shared.Product product)
        {
            if (product.PictureId == 0)
                return;

            try
            {
                product.PictureId = CopyImage(product.PictureId);
            }
            catch (Exception e)
            {
                WebSocketServerAdmin.Broadcast("CopyImage", product.PictureId.ToString(), e.Message, true);
                product.PictureId = 0;
            }
        }

        /// <summary>
        /// Returns the destination image id for a source image id. An image already present with
        /// the same md5 is reused; otherwise the file is read from the source folder and uploaded.
        /// Throws when the source has no md5 for the id or the file is missing on disk.
        /// </summary>
        int CopyImage(int id)
        {
            if (id == 0 || _sourcePath == null)
                return 0;

            // Queried against the source database named in _databaseName.
            var md5 = Sql.DbNullToString(Sql.ExecuteScalar("select top 1 md5 from images where id = " + id.ToString(), _databaseName));
            if (md5 == null)
                throw new OblelorException("Image #" + id + " non trouvé dans la base donnée");

            if (destinationImagesMd5ToId.TryGetValue(md5, out var idDestination))
                return idDestination;

            // The file lies under the source company's folder, at the same relative path the
            // product picture uses.
            var path = _sourcePath + Pos.Shared.Product.PictureRelativePath(id);

            if (!File.Exists(path))
                throw new OblelorException("L'image n'a pas été trouvé sur le disque dur " + path);

            var buffer = File.ReadAllBytes(path);

            return ImageUpload.UploadImage(buffer, false, Pos.Shared.Images.Type.Product, md5);
        }

        #endregion

        #region Category
        /// <summary>
        /// Remaps every category reference on the product, including the supplier fields, to
        /// destination ids.
        /// </summary>
        void CopyCategory(Pos.Shared.Product product)
        {
            product.IdCategories = CopyCategories(product.IdCategories);
            product.IdCategoryDefault = CopyCategory(product.IdCategoryDefault);
            product.IdCategoryBrand = CopyCategory(product.IdCategoryBrand);
            product._idCategorySupplier = CopyCategory(product._idCategorySupplier);
            product.IdCategorySuppliers = CopyCategories(product.IdCategorySuppliers);
        }

        /// <summary>
        /// Ids 0 and 1 pass through unchanged, 1 being the root shared by every database. Example:
        /// source category 42 with parent 7 loads 42, recurses to save 7 (say it becomes 15), then
        /// saves 42 with Ref "42" and IdParent 15.
        /// </summary>
        int CopyCategory(int idCat)
        {
            if (idCat == 0 || idCat == 1)
                return idCat;

            if (_destinationCatRefToId.TryGetValue(idCat.ToString(), out var idDest))
            {
                return idDest;
            }

            // Loads the serialized category from the source database; the parent and distributors
            // are remapped first so the saved copy points at destination ids.
            var cat = Pos.Shared.Category.Deserialize(Sql.DbNullToBytes(Sql.ExecuteScalar("select top 1 data from category where id = " + idCat, _databaseName)));

            cat.ImageId = CopyImage(cat.ImageId);

            if (cat.IdParent != 0 && cat.IdParent != 1)
            {
                cat.IdParent = CopyCategory(cat.IdParent);
            }

            cat.IdDistributors = CopyCategories(cat.IdDistributors);

            // Ensures the save lands in the destination.
            Sql.SqlConnectionString = _connectionStringDestination;

            // Ref keeps the source id, matching the lookup above and the map loaded at start.
            cat.Ref = cat.Id.ToString();
            cat.Id = 0;
            cat.Save();

            _destinationCatRefToId[cat.Ref] = cat.Id;

            return cat.Id;
        }

        /// <summary>
        /// A null or empty set comes back as null, not as an empty set.
        /// </summary>
        HashSet<int> CopyCategories(HashSet<int> categories)
        {
            if (categories == null || categories.Count == 0)
                return null;

            return new HashSet<int>(_CopyCategories(categories));
        }

        List<int> CopyCategories(List<int> categories)
        {
            if (categories == null || categories.Count == 0)
                return null;

            return new List<int>(_CopyCategories(categories));
        }

        /// <summary>
        /// Keeps input order; two source ids mapped to one destination id collapse in the HashSet
        /// overload.
        /// </summary>
        IEnumerable<int> _CopyCategories(IEnumerable<int> categories)
        {
            var result = new List<int>();

            foreach (var idCat in categories)
            {
                result.Add(CopyCategory(idCat));
            }
            return result;
        }
        #endregion

        #region Attrib
        void CopyAttrib(Pos.Shared.Product product)
        {
            product.AttributeValues = CopyAttribValue(product.AttributeValues);
        }

        Dictionary<int, HashSet<ushort>> CopyAttribValue(Dictionary<int, HashSet<ushort>> attrs)
        {
            // A null or empty dictionary is returned as the same object.
            if (attrs == null || attrs.Count == 0)
                return attrs;

            var result = new Dictionary<int, HashSet<ushort>>();

            foreach (var attrib in attrs)
            {
                try
                {
                    // Only the key is remapped; the value set is the source object itself.
                    result[CopyAttrib(attrib.Key)] = attrib.Value;
                }
                catch (OblelorException e)
                {
                    // attrib not existing at source, just do not copy it, will be left out
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the destination id for a source attribute, creating it if needed; throws
        /// OblelorException when the source has no such attribute, which CopyAttribValue uses to
        /// leave it out.
        /// </summary>
        int CopyAttrib(int idSource)
        {
            if (idSource == 0)
                return 0;

            if (_destinationAttribRefToId.TryGetValue(idSource, out var idDest))
                return idDest;

            Sql.SqlConnectionString = _connectionStringSource;

            // Flushes the attribute cache so Get reads the source row, not one cached from the
            // destination.
            Db.Attributs.CacheFlush();

            var attrib = Db.Attributs.Get(idSource);

            if (attrib == null)
                throw new OblelorException($"attribNot found {idSource}");

            // A base attribute is copied first; an attribute based on itself is not followed,
            // which avoids endless recursion.
            if (attrib.IdAttributeBasedOn != idSource && attrib.IdAttributeBasedOn != 0)
            {
                attrib.IdAttributeBasedOn = CopyAttrib(attrib.IdAttributeBasedOn);
            }

            // Leaves the connection on the destination for the save and for the caller.
            Sql.SqlConnectionString = _connectionStringDestination;

            attrib.ImportRef = attrib.Id;
            attrib.Id = 0;
            attrib.Save();

            _destinationAttribRefToId[attrib.ImportRef] = attrib.Id;

            return attrib.Id;
        }
        #endregion
    }
}
