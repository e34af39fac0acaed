using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the product specifications.
    /// </summary>
    public interface IDatabaseSpecification
    {
        Products.ProductSpecification Get(int id);
        Products.ProductSpecification Cache(int id);
        IReadOnlyList<Products.ProductSpecification> Find();
        /// <summary>
        /// Returns an int, like Upsert in the other stores.
        /// </summary>
        int Upsert(Products.ProductSpecification element);
        bool Delete(int id);
        void CacheFlush();
        /// <summary>
        /// Subscribers receive the specification written and its UpdateStatus.
        /// </summary>
        event Action<Products.ProductSpecification, UpdateStatus> OnChanged;
    }
}
