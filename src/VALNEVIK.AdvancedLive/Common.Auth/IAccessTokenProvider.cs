/*
 * Contract for fetching a bearer token and its expiry for an audience. The gateway client asks for
 * one on each request and uses only the token.
 */
using System;
using System.Threading.Tasks;

namespace VALNEVIK.AdvancedLive.Common.Auth
{
    public interface IAccessTokenProvider
    {
        Task<(string AccessToken, DateTimeOffset ExpiresAt)> RequestAccessTokenAsync(RequestaAccessTokenOptions options);
    }

    public class RequestaAccessTokenOptions
    {
        public string Audience { get; set; }
    }
}
