/*
 * Base for HTTP clients. It sends each request through a new client from IHttpClientFactory and
 * reads the body as JSON, blocking on both. JsonMediaTypeFormatterEx writes camel-case property
 * names, while reading still matches names without regard to case.
 */
using Newtonsoft.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Formatting;

namespace VALNEVIK.AdvancedLive.Common.Http
{
    public abstract class HttpClientBase
    {
        private readonly IHttpClientFactory _httpClientFactory;

        protected HttpClientBase(IHttpClientFactory httpClientFactory) { _httpClientFactory = httpClientFactory; }

        protected HttpResponseMessage Send(HttpRequestMessage request) => _httpClientFactory.CreateClient().SendAsync(request).GetAwaiter().GetResult();

        protected static T ReadAs<T>(HttpResponseMessage response) => response.Content.ReadAsAsync<T>(new[] { new JsonMediaTypeFormatterEx() }).GetAwaiter().GetResult();

        public class JsonMediaTypeFormatterEx : JsonMediaTypeFormatter
        {
            public JsonMediaTypeFormatterEx()
            {
                SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            }
        }
    }
}
