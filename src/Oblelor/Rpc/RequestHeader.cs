using Newtonsoft.Json;

namespace Oblelor.Rpc
{
    /// <summary>
    /// What a till tells about itself with each /rpc/ call, sent as JSON in the HTTP header
    /// "RequestHeader": its store, its point of sale and computer, and the employee at the till
    /// (his till password, the same one api/employee/login finds him by).
    /// </summary>
    public class RequestHeader
    {
        public const string HttpHeaderName = "RequestHeader";

        public int IdStore { get; set; }
        public int IdPos { get; set; }
        public string Computer { get; set; }
        public string FingerPrint { get; set; }
        public string Version { get; set; }
        public int IdEmployee { get; set; }
        public string EmployeePassword { get; set; }

        /// <summary>
        /// Null when the header is absent or empty.
        /// </summary>
        public static RequestHeader Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<RequestHeader>(json);
            }
            catch (JsonException e)
            {
                throw new OblelorException("ErrorInvalidJson", "Invalid " + HttpHeaderName + ": " + e.Message);
            }
        }
    }
}
