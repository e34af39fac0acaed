/*
 * Describes calls to the Square Connect catalog endpoints: deleting, retrieving, listing,
 * searching and upserting catalog objects, and updating item taxes and modifier lists. Each
 * operation takes a request model or ids and yields a response model. Synchronous calls come only
 * in the WithHttpInfo form, which returns ApiResponse<T>. Each asynchronous call comes both as
 * Task<T> and as Task<ApiResponse<T>>. Implementers also carry the Configuration, base path and
 * ExceptionFactory from IApiAccessor.
 */
using System.Threading.Tasks;
using RestSharp;
using Square.Connect.Client;
using Square.Connect.Model;

namespace Square.Connect.Api
{
    /// <summary>
    /// Inherits IApiAccessor, so callers can swap the Configuration or the ExceptionFactory, which
    /// builds an Exception from a method name and an IRestResponse.
    /// </summary>
    public interface ICatalogApi : IApiAccessor
    {
        /// <summary>
        /// Batch forms send one request body that covers several catalog objects.
        /// </summary>
        ApiResponse<BatchDeleteCatalogObjectsResponse> BatchDeleteCatalogObjectsWithHttpInfo(BatchDeleteCatalogObjectsRequest body);

        ApiResponse<BatchRetrieveCatalogObjectsResponse> BatchRetrieveCatalogObjectsWithHttpInfo(BatchRetrieveCatalogObjectsRequest body);

        ApiResponse<BatchUpsertCatalogObjectsResponse> BatchUpsertCatalogObjectsWithHttpInfo(BatchUpsertCatalogObjectsRequest body);

        /// <summary>
        /// Takes no arguments, because catalog-wide info needs no id or body.
        /// </summary>
        ApiResponse<CatalogInfoResponse> CatalogInfoWithHttpInfo();

        ApiResponse<DeleteCatalogObjectResponse> DeleteCatalogObjectWithHttpInfo(string objectId);

        /// <summary>
        /// Both parameters default to null; cursor continues a paged listing and types narrows the
        /// object types returned.
        /// </summary>
        ApiResponse<ListCatalogResponse> ListCatalogWithHttpInfo(string cursor = null, string types = null);

        /// <summary>
        /// The nullable includeRelatedObjects defaults to null, which leaves the choice unset.
        /// </summary>
        ApiResponse<RetrieveCatalogObjectResponse> RetrieveCatalogObjectWithHttpInfo(string objectId, bool? includeRelatedObjects = null);

        ApiResponse<SearchCatalogObjectsResponse> SearchCatalogObjectsWithHttpInfo(SearchCatalogObjectsRequest body);

        ApiResponse<UpdateItemModifierListsResponse> UpdateItemModifierListsWithHttpInfo(UpdateItemModifierListsRequest body);

        ApiResponse<UpdateItemTaxesResponse> UpdateItemTaxesWithHttpInfo(UpdateItemTaxesRequest body);

        /// <summary>
        /// Upserts a single object; the batch form above handles several objects in one request.
        /// </summary>
        ApiResponse<UpsertCatalogObjectResponse> UpsertCatalogObjectWithHttpInfo(UpsertCatalogObjectRequest body);

        /// <summary>
        /// Async variants return Task&lt;T&gt; with just the model, or
        /// Task&lt;ApiResponse&lt;T&gt;&gt; when the caller also needs the HTTP wrapper.
        /// </summary>
        Task<BatchDeleteCatalogObjectsResponse> BatchDeleteCatalogObjectsAsync(BatchDeleteCatalogObjectsRequest body);

        Task<ApiResponse<BatchDeleteCatalogObjectsResponse>> BatchDeleteCatalogObjectsAsyncWithHttpInfo(BatchDeleteCatalogObjectsRequest body);

        Task<BatchRetrieveCatalogObjectsResponse> BatchRetrieveCatalogObjectsAsync(BatchRetrieveCatalogObjectsRequest body);

        Task<ApiResponse<BatchRetrieveCatalogObjectsResponse>> BatchRetrieveCatalogObjectsAsyncWithHttpInfo(BatchRetrieveCatalogObjectsRequest body);

        Task<BatchUpsertCatalogObjectsResponse> BatchUpsertCatalogObjectsAsync(BatchUpsertCatalogObjectsRequest body);

        Task<ApiResponse<BatchUpsertCatalogObjectsResponse>> BatchUpsertCatalogObjectsAsyncWithHttpInfo(BatchUpsertCatalogObjectsRequest body);

        Task<CatalogInfoResponse> CatalogInfoAsync();

        Task<ApiResponse<CatalogInfoResponse>> CatalogInfoAsyncWithHttpInfo();

        Task<DeleteCatalogObjectResponse> DeleteCatalogObjectAsync(string objectId);

        Task<ApiResponse<DeleteCatalogObjectResponse>> DeleteCatalogObjectAsyncWithHttpInfo(string objectId);

        /// <summary>
        /// Takes the same optional cursor and types as the synchronous listing.
        /// </summary>
        Task<ListCatalogResponse> ListCatalogAsync(string cursor = null, string types = null);

        Task<ApiResponse<ListCatalogResponse>> ListCatalogAsyncWithHttpInfo(string cursor = null, string types = null);

        Task<RetrieveCatalogObjectResponse> RetrieveCatalogObjectAsync(string objectId, bool? includeRelatedObjects = null);

        Task<ApiResponse<RetrieveCatalogObjectResponse>> RetrieveCatalogObjectAsyncWithHttpInfo(string objectId, bool? includeRelatedObjects = null);

        Task<SearchCatalogObjectsResponse> SearchCatalogObjectsAsync(SearchCatalogObjectsRequest body);

        Task<ApiResponse<SearchCatalogObjectsResponse>> SearchCatalogObjectsAsyncWithHttpInfo(SearchCatalogObjectsRequest body);

        Task<UpdateItemModifierListsResponse> UpdateItemModifierListsAsync(UpdateItemModifierListsRequest body);

        Task<ApiResponse<UpdateItemModifierListsResponse>> UpdateItemModifierListsAsyncWithHttpInfo(UpdateItemModifierListsRequest body);

        Task<UpdateItemTaxesResponse> UpdateItemTaxesAsync(UpdateItemTaxesRequest body);

        Task<ApiResponse<UpdateItemTaxesResponse>> UpdateItemTaxesAsyncWithHttpInfo(UpdateItemTaxesRequest body);

        Task<UpsertCatalogObjectResponse> UpsertCatalogObjectAsync(UpsertCatalogObjectRequest body);

        Task<ApiResponse<UpsertCatalogObjectResponse>> UpsertCatalogObjectAsyncWithHttpInfo(UpsertCatalogObjectRequest body);
    }
}
