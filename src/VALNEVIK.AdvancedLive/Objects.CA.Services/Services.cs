/*
 * Thin implementations of the service contracts that pass each call straight to
 * BankFeedGatewayHttpClient, so its behaviour reaches callers unchanged. Failures throw
 * ServiceRequestException, and GetApplication returns null when the gateway answers 404.
 * DisableFeed disables a subscription at the gateway by its id.
 */
using System.Collections.Generic;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Services;
using VALNEVIK.AdvancedLive.Objects.CA.Services.Contracts;

namespace VALNEVIK.AdvancedLive.Objects.CA.Services
{
    public class BankFeedApplicationService : IBankFeedApplicationService
    {
        private readonly BankFeedGatewayHttpClient _httpClient;
        public BankFeedApplicationService(BankFeedGatewayHttpClient httpClient) { _httpClient = httpClient; }
        public ApplicationDetail GetApplication(ApplicationRequest request) => _httpClient.GetApplication(request);
        public IEnumerable<FinancialInstitution> GetFinancialInstitutions() => _httpClient.GetFinancialInstitutions();
    }

    public class SubscriptionService : ISubscriptionService
    {
        private readonly BankFeedGatewayHttpClient _httpClient;
        public SubscriptionService(BankFeedGatewayHttpClient httpClient) { _httpClient = httpClient; }
        public void DisableFeed(string subscriptionID) => _httpClient.DisableSubscription(subscriptionID);
    }
}
