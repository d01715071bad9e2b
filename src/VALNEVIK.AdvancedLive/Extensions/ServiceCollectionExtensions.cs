/*
 * Registers the gateway client and the two services that wrap it. The client is built by hand
 * because it needs a BankFeedGatewayConfig: the URL comes from the BankFeedGatewayUrl setting and
 * the audience is fixed. IAccessTokenProvider is not registered here, so the caller must add it
 * before the client is resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Services;
using VALNEVIK.AdvancedLive.Common.Auth;
using VALNEVIK.AdvancedLive.Configuration;
using VALNEVIK.AdvancedLive.Objects.CA.Services;
using VALNEVIK.AdvancedLive.Objects.CA.Services.Contracts;

namespace VALNEVIK.AdvancedLive.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddAdvancedLive(this IServiceCollection services)
        {
            services.AddHttpClient();
            services.AddSingleton<IApplicationSettings, ApplicationSettings>();
            // Registered as transient, so each resolution builds a new client and config and reads
            // the URL setting again.
            services.AddTransient(provider => new BankFeedGatewayHttpClient(
                provider.GetRequiredService<IHttpClientFactory>(),
                provider.GetRequiredService<IAccessTokenProvider>(),
                new BankFeedGatewayConfig { Url = provider.GetRequiredService<IApplicationSettings>()["BankFeedGatewayUrl"], Audience = "bankfeeds-gateway" }));
            services.AddTransient<IBankFeedApplicationService, BankFeedApplicationService>();
            services.AddTransient<ISubscriptionService, SubscriptionService>();
            return services;
        }
    }
}
