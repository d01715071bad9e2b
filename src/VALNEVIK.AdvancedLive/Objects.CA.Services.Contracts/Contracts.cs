/*
 * Service contracts that graphs receive through injection; AddAdvancedLive binds them to
 * implementations backed by the gateway.
 */
using System.Collections.Generic;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;

namespace VALNEVIK.AdvancedLive.Objects.CA.Services.Contracts
{
    public interface IBankFeedApplicationService
    {
        ApplicationDetail GetApplication(ApplicationRequest request);
        IEnumerable<FinancialInstitution> GetFinancialInstitutions();
    }

    public interface ISubscriptionService
    {
        void DisableFeed(string subscriptionID);
    }
}
