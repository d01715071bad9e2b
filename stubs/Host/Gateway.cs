// Replacement for the Bank Feed Gateway server: its routes over in-memory state, on a loopback URL.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Contracts;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;

namespace LegacyBankFeeds.Host
{
    public class GatewayApplication : ApplicationDetail
    {
        public string SerialNumber { get; set; }
        public string Product { get; set; }
        public string UserKey { get; set; }
    }

    public class GatewaySubscription
    {
        public string SubscriptionID { get; set; }
        public bool Active { get; set; }
    }

    public class GatewayData
    {
        public List<GatewayApplication> Applications { get; set; } = new();
        public List<FinancialInstitution> FinancialInstitutions { get; set; } = new();
        public List<GatewaySubscription> Subscriptions { get; set; } = new();
    }

    public static class Gateway
    {
        public static WebApplication Start(string url, GatewayData data)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add(url);
            app.Use(async (context, next) =>
            {
                // Only the "Bearer " prefix is checked and the token itself is never validated,
                // whereas bearer authentication normally rejects a token it cannot verify. A
                // request without the prefix gets 401 and reaches no route.
                if (context.Request.Headers.Authorization.ToString().StartsWith("Bearer "))
                    await next(context);
                else
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            });
            app.MapGet("/applications", (string serialNumber, HttpRequest request) => new ApplicationsResponse
            {
                Items = data.Applications.Where(a => a.SerialNumber == serialNumber && a.Product == request.Headers["x-product"]).ToList<ApplicationDetail>()
            });
            app.MapGet("/applications/{id}", (string id, HttpRequest request) =>
            {
                var application = data.Applications.FirstOrDefault(a => a.Id == id);
                if (application == null)
                    return Results.NotFound();
                return application.UserKey == request.Headers["x-user-key"] ? Results.Ok<ApplicationDetail>(application) : Results.StatusCode(StatusCodes.Status403Forbidden);
            });
            app.MapGet("/financial-institutions", () => data.FinancialInstitutions);
            app.MapDelete("/service-assets/{asset}/services/{feed}", (string asset, string feed) =>
            {
                var application = data.Applications.FirstOrDefault(a => a.ServiceAssetId == asset && a.BankFeed?.EntityReferenceNumber == feed && a.BankFeed.Status != "Bank Feed Cancelled");
                if (application == null)
                    return Results.NotFound();
                application.BankFeed.Status = "Bank Feed Cancelled";
                return Results.Ok(new CancelApplicationResponse());
            });
            app.MapPost("/subscriptions/{id}/disable", (string id) =>
            {
                var subscription = data.Subscriptions.FirstOrDefault(s => s.SubscriptionID == id);
                if (subscription == null)
                    return Results.NotFound();
                subscription.Active = false;
                return Results.Ok(subscription);
            });
            app.Start();
            return app;
        }
    }
}
