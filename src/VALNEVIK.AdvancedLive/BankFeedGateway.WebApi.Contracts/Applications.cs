/*
 * Request and response bodies for listing the gateway applications of a serial number; the
 * response wraps ApplicationDetail items.
 */
using System.Collections.Generic;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;

namespace VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Contracts
{
    public class ApplicationsRequest
    {
        public string SerialNumber { get; set; }
    }

    public class ApplicationsResponse
    {
        public List<ApplicationDetail> Items { get; set; }
    }
}
