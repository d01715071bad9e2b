/*
 * Maps a gateway ApplicationDetail onto local values: an account number for a jurisdiction, a
 * one-letter result code, a BankFeedStatuses value and a 1-based message id. GetStatus checks
 * GetResultId first, so a failed application is Failed whatever its feed says. An unknown or
 * missing feed status counts as Pending.
 */
using System;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;
using VALNEVIK.AdvancedLive.Objects.CA.Descriptor;

namespace VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Utilities
{
    public static class ApplicationDetailExtensions
    {
        private static readonly string[] FeedStatuses = { "Bank Feed Pending", "Bank Feed Ready", "Bank Feed - Ready for Activation", "Bank Feed Active", "Bank Feed Cancelled" };

        /// <summary>
        /// For AU, BSB "123-456" with AccountNumber "789" gives "123456789". For NZ, the suffix is
        /// padded to three digits, so "5" becomes "005". CR gives the card's last four digits. An
        /// unknown jurisdiction, or any missing part, gives null.
        /// </summary>
        public static string GetAccountNumber(this ApplicationDetail application, string jurisdiction)
        {
            var account = application.BankAccount;
            return jurisdiction switch
            {
                "CR" => application.CreditCard?.LastFourDigits,
                "AU" when account?.BSB != null && account.AccountNumber != null => account.BSB.Replace("-", string.Empty) + account.AccountNumber,
                "NZ" when account?.BSBBank != null && account.BSBBranch != null && account.AccountNumber != null && account.AccountSuffix != null
                    => account.BSBBank + account.BSBBranch + account.AccountNumber + account.AccountSuffix.PadLeft(3, '0'),
                _ => null,
            };
        }

        public static string GetResultId(this ApplicationDetail application) => application.Status switch
        {
            "Open" => "O",
            "Pending" => "P",
            "Success" => "S",
            "Complete" => "C",
            "Failed" => "F",
            _ => null,
        };

        public static BankFeedStatuses GetStatus(this ApplicationDetail application) => application.GetResultId() == "F" ? BankFeedStatuses.Failed : application.BankFeed?.Status switch
        {
            "Bank Feed Active" => BankFeedStatuses.Completed,
            "Bank Feed Cancelled" => BankFeedStatuses.Cancelled,
            "Bank Feed Ready" or "Bank Feed - Ready for Activation" => BankFeedStatuses.Ready,
            _ => BankFeedStatuses.Pending,
        };

        /// <summary>
        /// Returns the position in FeedStatuses plus one, so "Bank Feed Active" gives 4. An
        /// unlisted or missing status gives null, which means the order of the array must not
        /// change.
        /// </summary>
        public static int? GetExternalMessageId(this ApplicationDetail application)
        {
            var index = Array.IndexOf(FeedStatuses, application.BankFeed?.Status);
            return index < 0 ? null : index + 1;
        }
    }

    public static class StatusHelper
    {
        public static bool CanCancel(BankFeedStatuses status) => status == BankFeedStatuses.Ready || status == BankFeedStatuses.Completed;
    }
}
