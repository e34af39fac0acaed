// Stand-in for the Square Connect v2 SDK (NuGet "Square.Connect", not served here): the client types that
// src/Square/Connect and src/WebSite/Gateway/Square use. Nothing is sent to Square.
using System;

namespace Square.Connect.Client
{
    public class Configuration
    {
        /// <summary>
        /// The configuration the Api classes use when none is given.
        /// </summary>
        public static Configuration Default { get; } = new Configuration();

        public string AccessToken { get; set; }

        public string BasePath { get; set; } = "https://connect.squareup.com";
    }

    public class ApiResponse<T>
    {
        public int StatusCode { get; }
        public T Data { get; }

        public ApiResponse(int statusCode, T data)
        {
            StatusCode = statusCode;
            Data = data;
        }
    }

    /// <summary>
    /// Thrown by the Api classes for a call Square does not answer with success.
    /// </summary>
    public class ApiException : Exception
    {
        public int ErrorCode { get; }

        public ApiException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
