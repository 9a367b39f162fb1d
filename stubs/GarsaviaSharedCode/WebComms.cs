// Stand-in for the maker's REST client: JSON requests over System.Net.WebClient, with headers,
// timeout and proxy set by the caller's configure callback.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using GarsaviaSharedCode.Abstract.DotNetFramework;
using GarsaviaSharedCode.Models.DataStorage.Settings;
using Newtonsoft.Json;

namespace GarsaviaSharedCode.Exceptions
{
    public class MissingApiKeyException : Exception
    {
        public MissingApiKeyException(string message) : base(message)
        {
        }
    }
}

namespace GarsaviaSharedCode.Abstract.WebComms
{
    public class HttpResponse<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string Message { get; set; }
        public bool IsInactiveAccount { get; set; }
        public bool IsInactiveKey { get; set; }
    }

    public interface IWebClient
    {
        WebHeaderCollection Headers { get; }
        int TimeoutMs { get; set; }
        void Proxify(ProxySettings proxySettings);
    }

    public interface IJsonRestClient
    {
        /// <summary>
        /// GET. The configure callback runs before the request is sent; what it throws is thrown.
        /// </summary>
        HttpResponse<T> SendRequest<T>(string url, Action<IWebClient> configure, TimeSpan cacheDuration);

        HttpResponse<T> SendRequest<T>(string url, HttpMethod method, object body, Action<IWebClient> configure, TimeSpan cacheDuration);
    }
}

namespace GarsaviaSharedCode.Concrete.WebComms
{
    using GarsaviaSharedCode.Abstract.WebComms;

    public class WebClientWrapper : WebClient, IWebClient
    {
        private readonly IWebProxyFactory proxyFactory;

        public WebClientWrapper(IWebProxyFactory proxyFactory)
        {
            this.proxyFactory = proxyFactory;
        }

        public int TimeoutMs { get; set; } = 100000;

        public void Proxify(ProxySettings proxySettings)
        {
            Proxy = proxyFactory.Create(proxySettings);
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = TimeoutMs;
            return request;
        }
    }

    /// <summary>
    /// Responses are not cached: every call goes to the server whatever the cache duration.
    /// </summary>
    public class JsonRestClient : IJsonRestClient
    {
        private readonly IWebProxyFactory proxyFactory;

        public JsonRestClient(IWebProxyFactory proxyFactory)
        {
            this.proxyFactory = proxyFactory;
        }

        public HttpResponse<T> SendRequest<T>(string url, Action<IWebClient> configure, TimeSpan cacheDuration)
        {
            return SendRequest<T>(url, HttpMethod.Get, null, configure, cacheDuration);
        }

        public HttpResponse<T> SendRequest<T>(string url, HttpMethod method, object body, Action<IWebClient> configure, TimeSpan cacheDuration)
        {
            using (var client = new WebClientWrapper(proxyFactory))
            {
                configure?.Invoke(client);
                client.Headers[HttpRequestHeader.Accept] = "application/json";

                try
                {
                    string responseText;
                    if (method == HttpMethod.Get)
                    {
                        responseText = client.DownloadString(url);
                    }
                    else
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        responseText = client.UploadString(url, method.Method, JsonConvert.SerializeObject(body));
                    }

                    return new HttpResponse<T> { Success = true, StatusCode = HttpStatusCode.OK, Data = JsonConvert.DeserializeObject<T>(responseText) };
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse)
                {
                    string message;
                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        message = reader.ReadToEnd();
                    }

                    return new HttpResponse<T>
                    {
                        StatusCode = httpResponse.StatusCode,
                        Message = string.IsNullOrWhiteSpace(message) ? httpResponse.StatusDescription : message,
                        IsInactiveAccount = message.IndexOf("Account is inactive", StringComparison.OrdinalIgnoreCase) >= 0,
                        IsInactiveKey = message.IndexOf("Product Key is inactive", StringComparison.OrdinalIgnoreCase) >= 0
                    };
                }
            }
        }
    }
}
