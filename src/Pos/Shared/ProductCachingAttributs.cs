using Oblelor;
using Oblelor.Database;
using System.Collections.Generic;

namespace Pos.Shared
{
    /// <summary>
    /// An attribute id paired with one value index, compared by both parts.
    /// </summary>
    public class IdAttributValue
    {
        public readonly int IdAttribut;
        public readonly ushort Value;

        public IdAttributValue(int idAttribut, ushort value)
        {
            IdAttribut = idAttribut;
            Value = value;
        }

        protected bool Equals(IdAttributValue other)
        {
            return IdAttribut == other.IdAttribut && Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((IdAttributValue)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // 397 is an odd prime multiplier that spreads attribute ids before the XOR with
                // the value.
                return (IdAttribut * 397) ^ Value.GetHashCode();
            }
        }
    }

    /// <summary>
    /// Per-database cache of each product's complete attribute values, invalidated when the
    /// product, its categories or its attributes change.
    /// </summary>
    public class ProductCachingAttributs : Caching<Product, ListDictionary<int, HashSet<ushort>>>
    {
        private static readonly Dictionary<IDatabase, ProductCachingAttributs> Instances = new Dictionary<IDatabase, ProductCachingAttributs>();

        /// <summary>
        /// One instance per database, created lazily; the lock keeps two threads from each building
        /// and subscribing their own instance.
        /// </summary>
        public static ProductCachingAttributs InstanceFromDb(IDatabase db)
        {
            lock (Instances)
            {
                if (!Instances.TryGetValue(db, out ProductCachingAttributs result))
                {
                    result = new ProductCachingAttributs(db);
                    Instances[db] = result;
                }

                return result;
            }
        }

        /// <summary>
        /// The handlers subscribed here reference this instance, so the database's events hold it
        /// for as long as the database lives.
        /// </summary>
        public ProductCachingAttributs(IDatabase db) : base(GetFunc)
        {
            db.Categories.OnChanged += delegate (Category element, UpdateStatus status)
            {
                ReportObjectChange(element);
            };
            db.Attributs.OnChanged += delegate (Attribut element, UpdateStatus status)
            {
                ReportObjectChange(element);
            };
            db.Products.OnProductChanged += (element, status) =>
            {
                ReportObjectChange(element);
            };
        }

        /// <summary>
        /// Records every category and attribute that fed the result as a dependency, so a change to
        /// any of them drops this entry.
        /// </summary>
        private static ResultAndDependencies<ListDictionary<int, HashSet<ushort>>> GetFunc(Product product)
        {
            var attribsValuesComplete = product.ComputeAttribsValuesComplete();

            List<IdType> listIdTypeCategories = new List<IdType>();
            foreach (int idCategory in product.IdCategoriesComplete)
            {
                listIdTypeCategories.Add(new IdType(ObjectType.Category, idCategory));
            }
            foreach (int idAttrib in attribsValuesComplete.Keys)
            {
                listIdTypeCategories.Add(new IdType(ObjectType.Attribut, idAttrib));
            }

            return new ResultAndDependencies<ListDictionary<int, HashSet<ushort>>>(attribsValuesComplete, listIdTypeCategories);
        }
    }
}
