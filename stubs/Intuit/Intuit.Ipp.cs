// Stand-in for the QuickBooks Online .NET SDK (NuGet "IppDotNetSdkForQuickBooksApiV3", not served here),
// with only the members that src/WebSite/Accounting/QuickbooksOnline calls. Nothing is sent to QuickBooks:
// the data service finds no entities.
using System.Collections.Generic;

namespace Intuit.Ipp.Security
{
    public class OAuth2RequestValidator
    {
        public string AccessToken { get; }

        public OAuth2RequestValidator(string accessToken)
        {
            AccessToken = accessToken;
        }
    }
}

namespace Intuit.Ipp.Core
{
    using Intuit.Ipp.Core.Configuration;
    using Intuit.Ipp.Security;

    public enum IntuitServicesType
    {
        QBO
    }

    public class ServiceContext
    {
        public string RealmId { get; }
        public IntuitServicesType ServiceType { get; }
        public OAuth2RequestValidator RequestValidator { get; }
        public IppConfiguration IppConfiguration { get; } = new IppConfiguration();

        public ServiceContext(string realmId, IntuitServicesType serviceType, OAuth2RequestValidator requestValidator)
        {
            RealmId = realmId;
            ServiceType = serviceType;
            RequestValidator = requestValidator;
        }
    }
}

namespace Intuit.Ipp.Core.Configuration
{
    public enum SerializationFormat
    {
        Xml,
        Json
    }

    public class IppConfiguration
    {
        public BaseUrl BaseUrl { get; } = new BaseUrl();
        public Message Message { get; } = new Message();
        public MinorVersion MinorVersion { get; } = new MinorVersion();
    }

    public class BaseUrl
    {
        public string Qbo { get; set; }
    }

    public class MinorVersion
    {
        public string Qbo { get; set; }
    }

    public class Message
    {
        public RequestSettings Request { get; } = new RequestSettings();
        public ResponseSettings Response { get; } = new ResponseSettings();
    }

    public class RequestSettings
    {
        public SerializationFormat SerializationFormat { get; set; }
    }

    public class ResponseSettings
    {
        public SerializationFormat SerializationFormat { get; set; }
    }
}

namespace Intuit.Ipp.Data
{
    public class Account
    {
        public string Name { get; set; }
        public string AcctNum { get; set; }
    }
}

namespace Intuit.Ipp.DataService
{
    using Intuit.Ipp.Core;

    public class DataService
    {
        private readonly ServiceContext _serviceContext;

        public DataService(ServiceContext serviceContext)
        {
            _serviceContext = serviceContext;
        }

        /// <summary>
        /// Returns a page (1-based start position, at most maxResults) of the entities of the given
        /// type. No QuickBooks company is reachable, so every page is empty.
        /// </summary>
        public IReadOnlyList<T> FindAll<T>(T entity, int startPosition = 1, int maxResults = 100)
        {
            return new List<T>();
        }
    }
}

// Named in usings of src (ApiTest.cs, LogToFile.cs) whose types are not used.
namespace Intuit.Ipp.Exception
{
}

namespace Intuit.Ipp.LinqExtender
{
}
