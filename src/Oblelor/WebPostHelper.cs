using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Oblelor
{
  /// <summary>
  /// Posts an object as JSON and reads the JSON answer.
  /// </summary>
  public interface IHttpPost
  {
    T Post<T>(string url, object request, NameValueCollection headers = null);
  }

  /// <summary>
  /// IHttpPost over HTTP. A relative url is taken under the base url given to the constructor. No redirect is followed: an
  /// answer that is not a success throws a WebException whose Message is the answer's body.
  /// </summary>
  public class WebPostHelper : IHttpPost
  {
    private readonly string _baseUrl;

    public WebPostHelper(string baseUrl = null)
    {
      _baseUrl = baseUrl;
    }

    public T Post<T>(string url, object request, NameValueCollection headers = null)
    {
      var uri = string.IsNullOrEmpty(_baseUrl) || Uri.IsWellFormedUriString(url, UriKind.Absolute)
        ? new Uri(url)
        : new Uri(new Uri(_baseUrl), url);

      var webRequest = (HttpWebRequest)WebRequest.Create(uri);
      webRequest.Method = "POST";
      webRequest.ContentType = "application/json";
      webRequest.Accept = "application/json";
      webRequest.AllowAutoRedirect = false;
      if (headers != null)
      {
        foreach (string key in headers)
        {
          webRequest.Headers[key] = headers[key];
        }
      }

      var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
      webRequest.ContentLength = body.Length;
      using (var stream = webRequest.GetRequestStream())
      {
        stream.Write(body, 0, body.Length);
      }

      HttpWebResponse response;
      try
      {
        response = (HttpWebResponse)webRequest.GetResponse();
      }
      catch (WebException ex) when (ex.Response is HttpWebResponse)
      {
        response = (HttpWebResponse)ex.Response;
      }

      using (response)
      using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
      {
        var json = reader.ReadToEnd();
        if ((int)response.StatusCode >= 300)
          throw new WebException(json, null, WebExceptionStatus.ProtocolError, response);
        return JsonConvert.DeserializeObject<T>(json);
      }
    }
  }
}
