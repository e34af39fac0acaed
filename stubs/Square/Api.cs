// Stand-in for the Square Connect v2 SDK (NuGet "Square.Connect", not served here): the Api classes, which
// implement the interfaces of src/Square/Connect/Api plus the calls SquareWrapper makes. Nothing is sent to
// Square: a billing service stand-in, so no location, checkout or transaction exists (an ApiException, as the
// SDK throws for a call Square refuses) unless a test's own call sets LocationsApi.TestLocationId,
// CheckoutApi.TestCheckoutPageUrl or adds to TransactionsApi.TestTransactions. The catalog and the
// inventory are empty. The calls src never makes throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Square.Connect.Client;
using Square.Connect.Model;

namespace Square.Connect.Api
{
    public abstract class StandInApi : IApiAccessor
    {
        public Configuration Configuration { get; set; } = Configuration.Default;
        public ExceptionFactory ExceptionFactory { get; set; }

        public string GetBasePath()
        {
            return Configuration.BasePath;
        }

        protected static ApiException Unavailable(string what)
        {
            return new ApiException(401, "Square is not available (stand-in): " + what);
        }

        protected static NotSupportedException NotSupported(string method)
        {
            return new NotSupportedException("Square stand-in: " + method + " is not supported");
        }
    }

    public class LocationsApi : StandInApi, ILocationsApi
    {
        /// <summary>
        /// Set only by tests: the one location the account has. Without it the call is refused.
        /// </summary>
        public static string TestLocationId { get; set; }

        public ListLocationsResponse ListLocations()
        {
            if (TestLocationId == null)
                throw Unavailable("no location");
            return new ListLocationsResponse(locations: new List<Location> { new Location(TestLocationId) });
        }

        public ApiResponse<ListLocationsResponse> ListLocationsWithHttpInfo() =>
            new ApiResponse<ListLocationsResponse>(200, ListLocations());

        public Task<ListLocationsResponse> ListLocationsAsync() => Task.FromResult(ListLocations());

        public Task<ApiResponse<ListLocationsResponse>> ListLocationsAsyncWithHttpInfo() =>
            Task.FromResult(ListLocationsWithHttpInfo());
    }

    public class CheckoutApi : StandInApi, ICheckoutApi
    {
        /// <summary>
        /// Set only by tests: the page a created checkout sends the buyer to. Without it the call is refused.
        /// </summary>
        public static string TestCheckoutPageUrl { get; set; }

        /// <summary>
        /// The location id and the request body are never read here. Square checks both and refuses
        /// an unknown location or a malformed request.
        /// </summary>
        public CreateCheckoutResponse CreateCheckout(string locationId, CreateCheckoutRequest body)
        {
            if (TestCheckoutPageUrl == null)
                throw Unavailable("no checkout");
            return new CreateCheckoutResponse(new Checkout(Guid.NewGuid().ToString("N"), TestCheckoutPageUrl));
        }

        public ApiResponse<CreateCheckoutResponse> CreateCheckoutWithHttpInfo(string locationId, CreateCheckoutRequest body) =>
            new ApiResponse<CreateCheckoutResponse>(200, CreateCheckout(locationId, body));

        public Task<CreateCheckoutResponse> CreateCheckoutAsync(string locationId, CreateCheckoutRequest body) =>
            Task.FromResult(CreateCheckout(locationId, body));

        public Task<ApiResponse<CreateCheckoutResponse>> CreateCheckoutAsyncWithHttpInfo(string locationId, CreateCheckoutRequest body) =>
            Task.FromResult(CreateCheckoutWithHttpInfo(locationId, body));
    }

    public class TransactionsApi : StandInApi
    {
        /// <summary>
        /// Filled only by tests: the transactions Square knows, by transaction id. Any other id is not found.
        /// </summary>
        public static Dictionary<string, Transaction> TestTransactions { get; } = new Dictionary<string, Transaction>();

        /// <summary>
        /// The location id is not read, so a test transaction is found under any location. Square
        /// looks up the transaction within the given location only.
        /// </summary>
        public RetrieveTransactionResponse RetrieveTransaction(string locationId, string transactionId)
        {
            if (transactionId == null || !TestTransactions.TryGetValue(transactionId, out var transaction))
                throw new ApiException(404, "Square stand-in: transaction " + transactionId + " not found");
            return new RetrieveTransactionResponse(transaction: transaction);
        }
    }

    public class InventoryApi : StandInApi
    {
        /// <summary>
        /// The request body is not read. Square returns counts for the requested catalog objects.
        /// </summary>
        public BatchRetrieveInventoryCountsResponse BatchRetrieveInventoryCounts(BatchRetrieveInventoryCountsRequest body)
        {
            return new BatchRetrieveInventoryCountsResponse(counts: new List<InventoryCount>());
        }
    }

    public class CatalogApi : StandInApi, ICatalogApi
    {
        /// <summary>
        /// The cursor and types arguments are ignored, and no cursor is returned. Square filters by
        /// types and pages through the catalog with the cursor.
        /// </summary>
        public ListCatalogResponse ListCatalog(string cursor = null, string types = null)
        {
            return new ListCatalogResponse(objects: new List<CatalogObject>());
        }

        public BatchRetrieveCatalogObjectsResponse BatchRetrieveCatalogObjects(BatchRetrieveCatalogObjectsRequest body)
        {
            return new BatchRetrieveCatalogObjectsResponse(objects: new List<CatalogObject>());
        }

        public ApiResponse<ListCatalogResponse> ListCatalogWithHttpInfo(string cursor = null, string types = null) =>
            new ApiResponse<ListCatalogResponse>(200, ListCatalog(cursor, types));

        public Task<ListCatalogResponse> ListCatalogAsync(string cursor = null, string types = null) =>
            Task.FromResult(ListCatalog(cursor, types));

        public Task<ApiResponse<ListCatalogResponse>> ListCatalogAsyncWithHttpInfo(string cursor = null, string types = null) =>
            Task.FromResult(ListCatalogWithHttpInfo(cursor, types));

        public ApiResponse<BatchRetrieveCatalogObjectsResponse> BatchRetrieveCatalogObjectsWithHttpInfo(BatchRetrieveCatalogObjectsRequest body) =>
            new ApiResponse<BatchRetrieveCatalogObjectsResponse>(200, BatchRetrieveCatalogObjects(body));

        public Task<BatchRetrieveCatalogObjectsResponse> BatchRetrieveCatalogObjectsAsync(BatchRetrieveCatalogObjectsRequest body) =>
            Task.FromResult(BatchRetrieveCatalogObjects(body));

        public Task<ApiResponse<BatchRetrieveCatalogObjectsResponse>> BatchRetrieveCatalogObjectsAsyncWithHttpInfo(BatchRetrieveCatalogObjectsRequest body) =>
            Task.FromResult(BatchRetrieveCatalogObjectsWithHttpInfo(body));

        public ApiResponse<BatchDeleteCatalogObjectsResponse> BatchDeleteCatalogObjectsWithHttpInfo(BatchDeleteCatalogObjectsRequest body) => throw NotSupported(nameof(BatchDeleteCatalogObjectsWithHttpInfo));
        public ApiResponse<BatchUpsertCatalogObjectsResponse> BatchUpsertCatalogObjectsWithHttpInfo(BatchUpsertCatalogObjectsRequest body) => throw NotSupported(nameof(BatchUpsertCatalogObjectsWithHttpInfo));
        public ApiResponse<CatalogInfoResponse> CatalogInfoWithHttpInfo() => throw NotSupported(nameof(CatalogInfoWithHttpInfo));
        public ApiResponse<DeleteCatalogObjectResponse> DeleteCatalogObjectWithHttpInfo(string objectId) => throw NotSupported(nameof(DeleteCatalogObjectWithHttpInfo));
        public ApiResponse<RetrieveCatalogObjectResponse> RetrieveCatalogObjectWithHttpInfo(string objectId, bool? includeRelatedObjects = null) => throw NotSupported(nameof(RetrieveCatalogObjectWithHttpInfo));
        public ApiResponse<SearchCatalogObjectsResponse> SearchCatalogObjectsWithHttpInfo(SearchCatalogObjectsRequest body) => throw NotSupported(nameof(SearchCatalogObjectsWithHttpInfo));
        public ApiResponse<UpdateItemModifierListsResponse> UpdateItemModifierListsWithHttpInfo(UpdateItemModifierListsRequest body) => throw NotSupported(nameof(UpdateItemModifierListsWithHttpInfo));
        public ApiResponse<UpdateItemTaxesResponse> UpdateItemTaxesWithHttpInfo(UpdateItemTaxesRequest body) => throw NotSupported(nameof(UpdateItemTaxesWithHttpInfo));
        public ApiResponse<UpsertCatalogObjectResponse> UpsertCatalogObjectWithHttpInfo(UpsertCatalogObjectRequest body) => throw NotSupported(nameof(UpsertCatalogObjectWithHttpInfo));
        public Task<BatchDeleteCatalogObjectsResponse> BatchDeleteCatalogObjectsAsync(BatchDeleteCatalogObjectsRequest body) => throw NotSupported(nameof(BatchDeleteCatalogObjectsAsync));
        public Task<ApiResponse<BatchDeleteCatalogObjectsResponse>> BatchDeleteCatalogObjectsAsyncWithHttpInfo(BatchDeleteCatalogObjectsRequest body) => throw NotSupported(nameof(BatchDeleteCatalogObjectsAsyncWithHttpInfo));
        public Task<BatchUpsertCatalogObjectsResponse> BatchUpsertCatalogObjectsAsync(BatchUpsertCatalogObjectsRequest body) => throw NotSupported(nameof(BatchUpsertCatalogObjectsAsync));
        public Task<ApiResponse<BatchUpsertCatalogObjectsResponse>> BatchUpsertCatalogObjectsAsyncWithHttpInfo(BatchUpsertCatalogObjectsRequest body) => throw NotSupported(nameof(BatchUpsertCatalogObjectsAsyncWithHttpInfo));
        public Task<CatalogInfoResponse> CatalogInfoAsync() => throw NotSupported(nameof(CatalogInfoAsync));
        public Task<ApiResponse<CatalogInfoResponse>> CatalogInfoAsyncWithHttpInfo() => throw NotSupported(nameof(CatalogInfoAsyncWithHttpInfo));
        public Task<DeleteCatalogObjectResponse> DeleteCatalogObjectAsync(string objectId) => throw NotSupported(nameof(DeleteCatalogObjectAsync));
        public Task<ApiResponse<DeleteCatalogObjectResponse>> DeleteCatalogObjectAsyncWithHttpInfo(string objectId) => throw NotSupported(nameof(DeleteCatalogObjectAsyncWithHttpInfo));
        public Task<RetrieveCatalogObjectResponse> RetrieveCatalogObjectAsync(string objectId, bool? includeRelatedObjects = null) => throw NotSupported(nameof(RetrieveCatalogObjectAsync));
        public Task<ApiResponse<RetrieveCatalogObjectResponse>> RetrieveCatalogObjectAsyncWithHttpInfo(string objectId, bool? includeRelatedObjects = null) => throw NotSupported(nameof(RetrieveCatalogObjectAsyncWithHttpInfo));
        public Task<SearchCatalogObjectsResponse> SearchCatalogObjectsAsync(SearchCatalogObjectsRequest body) => throw NotSupported(nameof(SearchCatalogObjectsAsync));
        public Task<ApiResponse<SearchCatalogObjectsResponse>> SearchCatalogObjectsAsyncWithHttpInfo(SearchCatalogObjectsRequest body) => throw NotSupported(nameof(SearchCatalogObjectsAsyncWithHttpInfo));
        public Task<UpdateItemModifierListsResponse> UpdateItemModifierListsAsync(UpdateItemModifierListsRequest body) => throw NotSupported(nameof(UpdateItemModifierListsAsync));
        public Task<ApiResponse<UpdateItemModifierListsResponse>> UpdateItemModifierListsAsyncWithHttpInfo(UpdateItemModifierListsRequest body) => throw NotSupported(nameof(UpdateItemModifierListsAsyncWithHttpInfo));
        public Task<UpdateItemTaxesResponse> UpdateItemTaxesAsync(UpdateItemTaxesRequest body) => throw NotSupported(nameof(UpdateItemTaxesAsync));
        public Task<ApiResponse<UpdateItemTaxesResponse>> UpdateItemTaxesAsyncWithHttpInfo(UpdateItemTaxesRequest body) => throw NotSupported(nameof(UpdateItemTaxesAsyncWithHttpInfo));
        public Task<UpsertCatalogObjectResponse> UpsertCatalogObjectAsync(UpsertCatalogObjectRequest body) => throw NotSupported(nameof(UpsertCatalogObjectAsync));
        public Task<ApiResponse<UpsertCatalogObjectResponse>> UpsertCatalogObjectAsyncWithHttpInfo(UpsertCatalogObjectRequest body) => throw NotSupported(nameof(UpsertCatalogObjectAsyncWithHttpInfo));
    }
}
