/*
 * xUnit tests that run Cancel Legacy Feed through ExampleHost and check the message it returns,
 * then the state in the gateway's in-memory data and in the host's rows. Each test calls Start,
 * and a test that changes Data does so first, so the host starts with that change. The last test
 * brings up a second gateway after Start and moves BankFeedGatewayUrl to it through UseFreePort,
 * and it expects a message that only that gateway can cause.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Threading.Tasks;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;
using VALNEVIK.AdvancedLive.Objects.CA.DAC;
using Xunit;

public class CancelLegacyFeedTests : HostTest
{
    /// <summary>
    /// Reads the status from the gateway's own list, so it shows what a cancel changed there;
    /// Single throws if the id is absent or repeated.
    /// </summary>
    private string FeedStatus(string applicationID) => Data.Gateway.Applications.Single(a => a.Id == applicationID).BankFeed.Status;

    [Fact]
    public void CancelsTheFeedAndDisablesItsSubscription()
    {
        Start();

        Assert.Equal("Completed", ExampleHost.Cancel(Data, "CAN-1"));
        Assert.Equal("Bank Feed Cancelled", FeedStatus("APP-C1"));
        Assert.False(Data.Gateway.Subscriptions.Single().Active);
        // The host's copy of the subscription must be switched off as well, not only the
        // gateway's.
        Assert.False(ExampleHost.Rows<MBBankFeedSubscription>().Single().Active);
    }

    [Fact]
    public void EnabledOnlyForTheTwoInstitutionsAndACancellableStatus()
    {
        Start();

        // Going by the test name, these two references fall outside the two institutions or the
        // cancellable statuses, so the action answers with the disabled message.
        Assert.Equal("Cancel Legacy Feed is disabled", ExampleHost.Cancel(Data, "CAN-FI"));
        Assert.Equal("Cancel Legacy Feed is disabled", ExampleHost.Cancel(Data, "REF-PROD"));
    }

    [Fact]
    public void RefusesResultsOAndP()
    {
        Start();

        Assert.StartsWith("Our system cannot cancel this application.", ExampleHost.Cancel(Data, "CAN-O"));
        // The refusal must not depend on the gateway's application status, and the feed must still
        // read Ready after both tries.
        Data.Gateway.Applications.Single(a => a.Id == "APP-O").Status = "Pending";
        Assert.StartsWith("Our system cannot cancel this application.", ExampleHost.Cancel(Data, "CAN-O"));
        Assert.Equal("Bank Feed Ready", FeedStatus("APP-O"));
    }

    [Fact]
    public void ReportsWhatTheGatewayCannotFind()
    {
        Start();

        Assert.Equal("Could not find any application details for APP-GONE to cancel feed.", ExampleHost.Cancel(Data, "CAN-U"));
        Assert.StartsWith("Our system could not find your CAF file.", ExampleHost.Cancel(Data, "CAN-X"));
        // A failed lookup must leave the host's subscription active.
        Assert.True(ExampleHost.Rows<MBBankFeedSubscription>().Single().Active);
    }

    [Fact]
    public void GatewayRefusesAUserWithoutABankFeedUserKey()
    {
        // Set before Start, so the host runs as a user with no bank feed user key; the gateway's
        // x-user-key comparison then answers 403, reported as Forbidden.
        Data.CurrentUserId = Guid.NewGuid();
        Start();

        Assert.Equal("Forbidden", ExampleHost.Cancel(Data, "CAN-1"));
        Assert.Equal("Bank Feed Active", FeedStatus("APP-C1"));
    }

    [Fact]
    public async Task MapsAGatewayErrorCodeToItsMessage()
    {
        Start();
        var gateway = WebApplication.Create();
        gateway.Urls.Add(UseFreePort());
        // This gateway answers only these two routes: the lookup succeeds and the DELETE returns
        // 400 carrying error code 10015, which the host must turn into its message.
        gateway.MapGet("/applications/APP-C1", () => new ApplicationDetail { Status = "Complete", ServiceAssetId = "A", BankFeed = new BankFeed { EntityReferenceNumber = "F" } });
        gateway.MapDelete("/service-assets/A/services/F", () => Results.BadRequest(new BankFeedGatewayHttpResponseError { ErrorCode = "10015" }));
        await gateway.StartAsync();

        Assert.StartsWith("(Error ID: 10015) Our system could not process your application. This Bank Account is already registered", ExampleHost.Cancel(Data, "CAN-1"));
        await gateway.StopAsync();
    }
}
