/*
 * ServiceRequestException carries the HTTP status of a failed gateway call, with the reason phrase
 * as its message. BankFeedGatewayHttpResponseError holds only an error code.
 */
using System;
using System.Net;

namespace VALNEVIK.AdvancedLive.BankFeedGateway.WebApi
{
    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(HttpStatusCode statusCode, string message) : base(message) { StatusCode = statusCode; }
        public HttpStatusCode StatusCode { get; }
    }

    public class BankFeedGatewayHttpResponseError
    {
        public string ErrorCode { get; set; }
    }
}
