/*
 * Creates Square checkouts for a location, returned either as the plain model or wrapped in
 * ApiResponse, synchronously or as a Task.
 */
using System.Threading.Tasks;
using RestSharp;
using Square.Connect.Client;
using Square.Connect.Model;

namespace Square.Connect.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface ICheckoutApi : IApiAccessor
    {
        /// <summary>
        /// locationId names the location the checkout belongs to; body carries the checkout
        /// details.
        /// </summary>
        CreateCheckoutResponse CreateCheckout(string locationId, CreateCheckoutRequest body);

        ApiResponse<CreateCheckoutResponse> CreateCheckoutWithHttpInfo(string locationId, CreateCheckoutRequest body);

        Task<CreateCheckoutResponse> CreateCheckoutAsync(string locationId, CreateCheckoutRequest body);

        Task<ApiResponse<CreateCheckoutResponse>> CreateCheckoutAsyncWithHttpInfo(string locationId, CreateCheckoutRequest body);
    }
}
