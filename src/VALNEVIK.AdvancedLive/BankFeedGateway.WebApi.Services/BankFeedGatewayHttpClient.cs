/*
 * Synchronous client for the gateway's REST endpoints. Each public method builds a relative path,
 * Send adds a bearer token for the configured audience plus optional headers, and the base class
 * sends the request and parses the body. Read turns any non-success status into
 * ServiceRequestException. GetApplication is the only method that treats 404 differently,
 * returning null. Every call blocks, first on the token request and then on the response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Contracts;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;
using VALNEVIK.AdvancedLive.Common.Auth;
using VALNEVIK.AdvancedLive.Common.Http;

namespace VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Services
{
    public class BankFeedGatewayHttpClient : HttpClientBase
    {
        private readonly IAccessTokenProvider _accessTokenProvider;
        private readonly BankFeedGatewayConfig _config;

        public BankFeedGatewayHttpClient(IHttpClientFactory httpClientFactory, IAccessTokenProvider accessTokenProvider, BankFeedGatewayConfig config) : base(httpClientFactory)
        {
            _accessTokenProvider = accessTokenProvider;
            _config = config;
        }

        /// <summary>
        /// The serial number is escaped into the query, so a null serial number throws before any
        /// request is sent.
        /// </summary>
        public ApplicationsResponse GetApplications(ApplicationsRequest request) =>
            Read<ApplicationsResponse>(Send(HttpMethod.Get, "applications?serialNumber=" + Uri.EscapeDataString(request.SerialNumber)));

        public ApplicationDetail GetApplication(ApplicationRequest request)
        {
            // UserKey becomes the x-user-key header only when it is not null, and the id is
            // escaped into the path.
            var response = Send(HttpMethod.Get, "applications/" + Uri.EscapeDataString(request.ApplicationID), request.UserKey);
            return response.StatusCode == HttpStatusCode.NotFound ? null : Read<ApplicationDetail>(response);
        }

        public IEnumerable<FinancialInstitution> GetFinancialInstitutions() => Read<List<FinancialInstitution>>(Send(HttpMethod.Get, "financial-institutions"));

        /// <summary>
        /// Read&lt;object&gt; is used only to throw on failure; the parsed body is dropped.
        /// </summary>
        public void DisableSubscription(string subscriptionID) => Read<object>(Send(HttpMethod.Post, $"subscriptions/{Uri.EscapeDataString(subscriptionID)}/disable"));

        private HttpResponseMessage Send(HttpMethod method, string path, string userKey = null)
        {
            var request = new HttpRequestMessage(method, $"{_config.Url}/{path}");
            // A new token is requested on every call, and the expiry returned with it is
            // discarded.
            var (accessToken, _) = _accessTokenProvider.RequestAccessTokenAsync(new RequestaAccessTokenOptions { Audience = _config.Audience }).GetAwaiter().GetResult();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (_config.ProductHeaderNeeded)
                request.Headers.Add("x-product", "AdvancedLive");
            if (userKey != null)
                request.Headers.Add("x-user-key", userKey);
            return Send(request);
        }

        private static T Read<T>(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
                throw new ServiceRequestException(response.StatusCode, response.ReasonPhrase);
            return ReadAs<T>(response);
        }
    }
}
