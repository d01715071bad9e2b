/*
 * Adds a "Cancel Legacy Feed" action to the bank feed application screen, which cancels the
 * current application's feed at the bank feed gateway. The action checks the application's status,
 * resolves the caller's user key on the current thread, then starts a long operation on a cloned
 * graph. That operation fetches the application details, sends an authorised DELETE to the
 * gateway, saves, deactivates any matching subscription and refreshes. The RowSelected handler
 * enables the button with a similar status rule. Gateway failures become ServiceRequestException,
 * and 400 error codes are mapped to user-facing messages.
 */
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Utilities;
using VALNEVIK.AdvancedLive.Common.Auth;
using VALNEVIK.AdvancedLive.Common.Http;
using VALNEVIK.AdvancedLive.Configuration;
using VALNEVIK.AdvancedLive.Extensions;
using VALNEVIK.AdvancedLive.Logging;
using VALNEVIK.AdvancedLive.Objects.CA;
using VALNEVIK.AdvancedLive.Objects.CA.DAC;
using VALNEVIK.AdvancedLive.Objects.CA.Extensions;
using VALNEVIK.AdvancedLive.Objects.CA.Services;
using VALNEVIK.AdvancedLive.Objects.CA.Services.Contracts;
using Newtonsoft.Json;
using PX.Common;
using PX.Data;
using System;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace VALNEVIK.CR.Objects.Extensions
{
    public class MBBankFeedApplicationMaintExt : PXGraphExtension<MBBankFeedApplicationMaint>
    {
        public static bool IsActive() => false;

        /// <summary>
        /// These services are set by dependency injection. The background delegate reaches them
        /// through the cloned graph's extension, not through this instance.
        /// </summary>
        [InjectDependency]
        public IAccessTokenProvider AccessTokenProvider { get; set; }

        [InjectDependency]
        public ICurrentUserInformationProvider CurrentUserInformationProvider { get; set; }

        [InjectDependency]
        public IHttpClientFactory HttpClientFactory { get; set; }

        [InjectDependency]
        public IApplicationSettings ApplicationSettings { get; set; }

        [InjectDependency]
        public IBankFeedApplicationService BankFeedApplicationService { get; set; }

        [InjectDependency]
        public ISubscriptionService BankFeedSubscriptionService { get; set; }


        public PXAction<MBBankFeedApplication> CancelLegacyFeed;

        [PXUIField(DisplayName = "Cancel Legacy Feed", Visible = true)]
        [PXButton]
        protected virtual IEnumerable cancelLegacyFeed(PXAdapter adapter)
        {
            // With no current application there is nothing to cancel, so the records pass through
            // unchanged.
            var application = Base.Applications.Current;

            if (application == null)
                return adapter.Get();

            // The status is checked again here, not only in RowSelected, so an application whose
            // status cannot be cancelled is left untouched.
            if (!StatusHelper.CanCancel(application.GetStatus()))
                return adapter.Get();

            // The long operation runs apart from the request, so it works on a clone rather than
            // on Base.
            var graph = GraphHelper.Clone(Base);
            // This is resolved before the operation starts and captured by the delegate. It is an
            // empty string when there is no user ID or no matching MBCABankFeedUser record.
            var userKey = GetUserKeyForCurrentUser();

            PXLongOperation.StartOperation(Base, delegate
            {
                // This is the clone's instance of this extension, whose injected services and
                // gateway call are used below.
                var userExt = graph.GetExtension<MBBankFeedApplicationMaintExt>();

                var req = new ApplicationRequest
                {
                    ApplicationID = application.ApplicationID,
                    UserKey = userKey
                };

                // A null result stops the operation here with this message, before anything is
                // sent to the gateway.
                var appdetail = userExt.BankFeedApplicationService.GetApplication(req)
                    ?? throw new Exception($"Could not find any application details for {application.ApplicationID} to cancel feed.");

                // Applications with result ID "O" or "P" are refused outright, and no gateway call
                // is made.
                if (appdetail.GetResultId() == "O" || appdetail.GetResultId() == "P")
                {
                    throw new Exception("Our system cannot cancel this application. Please contact us by email, Australia: bankfeeds@au-support.example. New Zealand: bankfeeds@nz-support.example");
                }

                // appdetail is known to be non-null here, so AssetId is read directly. FeedId is
                // null if BankFeed is null.
                var request = new CancelApplicationRequest
                {
                    AssetId = appdetail.ServiceAssetId,
                    FeedId = appdetail?.BankFeed?.EntityReferenceNumber,
                };

                // This blocks on the async call inside the long operation. Any non-success
                // response throws, which skips the save and the subscription update below.
                var response = userExt.CancelLegacyApplicationAsync(request).GetAwaiter().GetResult();

                GraphHelper.PressButton(graph.Save);

                // The subscription is matched on the feed ID and cash account of the application
                // captured before the operation began.
                var subscription = new PXSelect<MBBankFeedSubscription,
                                        Where<
                                        MBBankFeedSubscription.feedID, Equal<Required<MBBankFeedSubscription.feedID>>,
                                        And<MBBankFeedSubscription.cashAccountID, Equal<Required<MBBankFeedSubscription.cashAccountID>>>
                                        >>(graph).SelectSingle(application.FeedID, application.CashAccountID);

                if (subscription != null)
                {
                    // The service is told to disable the feed first. If that call throws, the
                    // local record is not marked inactive or saved.
                    userExt.BankFeedSubscriptionService.DisableFeed(subscription.SubscriptionID);
                    subscription.Active = false;
                    graph.Subscriptions.Update(subscription);
                    GraphHelper.PressButton(graph.Save);
                }

                // Refreshing reloads the graph so the cancelled state can be displayed.
                GraphHelper.PressButton(graph.Refresh);
            });

            return adapter.Get();
        }
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        protected virtual void _(Events.RowSelected<MBBankFeedApplication> e)
        {
            var row = e.Row;

            if (row == null)
                return;

            // The button is enabled only for these two financial institution IDs when the status
            // also allows cancelling. Either ID with a non-cancellable status leaves it disabled.
            var enabled = row.FinancialInstitutionID.IsIn("1-VE7KK8", "1-VE7KK7")
                          && StatusHelper.CanCancel(row.GetStatus());

            CancelLegacyFeed.SetEnabled(enabled);
        }

        private string GetUserKeyForCurrentUser()
        {
            var userId = CurrentUserInformationProvider.GetUserId();

            if (!userId.HasValue)
            {
                return string.Empty;
            }

            var feedUser = new PXSelect<MBCABankFeedUser,
                                       Where<
                                           MBCABankFeedUser.userID, Equal<Required<MBCABankFeedUser.userID>>
                                           >>(Base)
                                           .SelectSingle(userId);

            return feedUser == null ? string.Empty : feedUser.UserKey;
        }

        /// <summary>
        /// Requests a bearer token for the "bankfeeds-gateway" audience. Any null or empty token
        /// throws instead of returning.
        /// </summary>
        private async Task<string> GetToken()
        {
            var options = new RequestaAccessTokenOptions
            {
                Audience = "bankfeeds-gateway"
            };

            // The second element of the returned tuple is discarded.
            var (accessToken, _) = await AccessTokenProvider.RequestAccessTokenAsync(options).ConfigureAwait(false);

            if (string.IsNullOrEmpty(accessToken))
            {
                throw new Exception("Failed to retireve access token");
            }

            return accessToken;
        }

        /// <summary>
        /// Sends the cancel request to the gateway and deserialises its reply. Errors surface as
        /// exceptions from HandleResponse.
        /// </summary>
        private async Task<CancelApplicationResponse> CancelLegacyApplicationAsync(CancelApplicationRequest request)
        {
            var tokenString = await GetToken().ConfigureAwait(false);

            // Only Url is read from this config below. The gateway base address comes from the
            // BankFeedGatewayUrl application setting.
            BankFeedGatewayConfig config = new BankFeedGatewayConfig
            {
                Url = ApplicationSettings["BankFeedGatewayUrl"],
                Audience = "bankfeeds-gateway",
                ProductHeaderNeeded = false
            };

            // With a base URL U, AssetId "A1" and FeedId "F9", this targets
            // U/service-assets/A1/services/F9. A null FeedId leaves that last segment empty.
            var removeAppRequest = new HttpRequestMessage(HttpMethod.Delete,
                    $"{config.Url}/service-assets/{request.AssetId}/services/{request.FeedId}");

            _logger.Info("Delete Application Request Url {Url}", removeAppRequest.RequestUri.AbsoluteUri);

            removeAppRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenString);

            var httpClient = HttpClientFactory.CreateClient();

            var removeAppResponse = await httpClient.SendAsync(removeAppRequest).ConfigureAwait(false);

            // This throws on any non-success status, so the body is read only for successful
            // responses.
            HandleResponse(removeAppResponse);

            var formatter = new HttpClientBase.JsonMediaTypeFormatterEx();

            // The body is read with the custom JSON formatter from HttpClientBase.
            var applicationResponse = await removeAppResponse.Content.ReadAsAsync<CancelApplicationResponse>(new[] { formatter }).ConfigureAwait(false);

            return applicationResponse;
        }

        /// <summary>
        /// Returns quietly on success. Otherwise it builds the exception from the response, logs it
        /// with the calling method's name and rethrows it.
        /// </summary>
        private void HandleResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var exception = CreateExceptionFromResponseErrors(response);

                var stackTrace = new System.Diagnostics.StackTrace();
                // Frame 1 is the method that called HandleResponse. If its name cannot be found,
                // it falls back to "Unknown".
                var callerName = stackTrace.GetFrame(1)?.GetMethod()?.Name;

                if (callerName == null)
                {
                    callerName = "Unknown";
                }

                _logger.Error($"Error in {callerName} Response error", response.Content);
                throw exception;
            }
        }

        /// <summary>
        /// Maps a failed response to a ServiceRequestException that keeps the status code. A 404
        /// gives a fixed message, and other non-400 statuses use the reason phrase. A 400 reads the
        /// JSON error body and maps its code.
        /// </summary>
        private Exception CreateExceptionFromResponseErrors(HttpResponseMessage response)
        {
            try
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return new ServiceRequestException(response.StatusCode, "Our system could not find your CAF file. Please contact us by email, Australia: bankfeeds@au-support.example. New Zealand: bankfeeds@nz-support.example");
                }

                if (response.StatusCode != HttpStatusCode.BadRequest)
                {
                    return new ServiceRequestException(response.StatusCode, response.ReasonPhrase);
                }

                // This reads the body synchronously. Any read or parse failure lands in the catch
                // and falls back to the reason phrase.
                var content = response.Content.ReadAsStringAsync().Result;
                var errorContent = JsonConvert.DeserializeObject<BankFeedGatewayHttpResponseError>(content);

                // If the body deserialises to null, the code is null, so GetErrorMessage returns
                // the default text with an empty error ID.
                return new ServiceRequestException(response.StatusCode, GetErrorMessage(errorContent?.ErrorCode));
            }
            catch (Exception)
            {
                return new ServiceRequestException(response.StatusCode, response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Turns a gateway error code into a user message prefixed with the code. For example,
        /// "10015" gives "(Error ID: 10015) Our system could not process your application. This
        /// Bank Account is already registered…". Unknown or null codes get the generic text.
        /// </summary>
        private string GetErrorMessage(string code)
        {
            var message = code switch
            {
                "10001" => "Our provisioning system could not process your application. This could be because your product is not registered or is not currently eligible for the Bank Feeds service.Please contact us by email, Australia: bankfeeds@au-support.example.New Zealand: bankfeeds@nz-support.example",
                "10006" => "Our provisioning system could not process your application. This could be because the current VALNEVIK Acumatica user is not registered as an eligible contact. Please contact us by email, Australia: bankfeeds@au-support.example.New Zealand: bankfeeds@nz-support.example",
                "10013" => "Our system could not process your application. This could be because your product is not setup correctly in our provisioning system or the current VALNEVIK Acumatica user is not registered as eligible for the Bank Feeds service.Please contact us by email, Australia: bankfeeds@au-support.example.New Zealand: bankfeeds@nz-support.example",
                "10015" => "Our system could not process your application. This Bank Account is already registered to a bank feed. Please select a new bank account to proceed with the application",
                "99999" => "Our system could not generate your application. Please contact us by email, Australia: bankfeeds@au-support.example. New Zealand: bankfeeds@nz-support.example",
                _ => "Our system could not process your application. Please contact us by email, Australia: bankfeeds@au-support.example. New Zealand: bankfeeds@nz-support.example",
            };

            return $"(Error ID: {code}) {message}";
        }
    }
}
