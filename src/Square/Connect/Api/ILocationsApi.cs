/*
 * Lists Square locations without arguments, returned as the bare model or an ApiResponse,
 * synchronously or asynchronously.
 */
using System.Threading.Tasks;
using RestSharp;
using Square.Connect.Client;
using Square.Connect.Model;

namespace Square.Connect.Api
{
    public interface ILocationsApi : IApiAccessor
    {
        ListLocationsResponse ListLocations();

        ApiResponse<ListLocationsResponse> ListLocationsWithHttpInfo();

        Task<ListLocationsResponse> ListLocationsAsync();

        Task<ApiResponse<ListLocationsResponse>> ListLocationsAsyncWithHttpInfo();
    }
}
