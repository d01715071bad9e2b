/*
 * Plain data types exchanged with the bank feed gateway as JSON. ApplicationDetail is the main
 * record: its Status and BankFeed.Status drive the status mapping in ApplicationDetailExtensions,
 * and its BankAccount or CreditCard supplies the account number for a jurisdiction.
 * BankFeedGatewayConfig is built in AddAdvancedLive and tells BankFeedGatewayHttpClient where to
 * send requests.
 */
namespace VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities
{
    public class ApplicationRequest
    {
        public string ApplicationID { get; set; }
        /// <summary>
        /// Sent as the x-user-key header, not in the path.
        /// </summary>
        public string UserKey { get; set; }
    }

    public class CancelApplicationRequest
    {
        public string AssetId { get; set; }
        public string FeedId { get; set; }
    }

    public class CancelApplicationResponse { }

    public class ApplicationDetail
    {
        public string Id { get; set; }
        public string FinancialInstitutionId { get; set; }
        public string PassCode { get; set; }
        public string ServiceAssetId { get; set; }
        public string Status { get; set; }
        public BankFeed BankFeed { get; set; }
        public BankAccount BankAccount { get; set; }
        public CreditCard CreditCard { get; set; }
    }

    public class BankFeed
    {
        public string EntityReferenceNumber { get; set; }
        public string Status { get; set; }
    }

    public class BankAccount
    {
        public string AccountName { get; set; }
        public string AccountNumber { get; set; }
        public string AccountSuffix { get; set; }
        public string BranchName { get; set; }
        public string BSB { get; set; }
        public string BSBBank { get; set; }
        public string BSBBranch { get; set; }
    }

    public class CreditCard
    {
        public string LastFourDigits { get; set; }
        public string NameOnCard { get; set; }
    }

    public class FinancialInstitution
    {
        public string Id { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>
    /// When true, the client adds an x-product header; AddAdvancedLive leaves it false.
    /// </summary>
    public class BankFeedGatewayConfig
    {
        public string Url { get; set; }
        public string Audience { get; set; }
        public bool ProductHeaderNeeded { get; set; }
    }
}
