/*
 * Adds a "Correct Links" dialog to the bank feed application list. It re-links local application
 * records that have a cash account but no application ID to applications returned by the Bank Feed
 * Gateway. The action opens the dialog over those records. After OK, a long operation on a cloned
 * graph fetches the site's gateway applications and hands them to FixMissingLinks. Credit-card
 * records are matched by card digits; the others by pass code, then by account numbers taken from
 * the user's entry, the cash account's remittance settings and its external reference number. Each
 * match is written straight to the database with an encrypted copy of the account details, and a
 * text log of links and misses is shown as the operation's completion message.
 */
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Contracts;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Entities;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Services;
using VALNEVIK.AdvancedLive.BankFeedGateway.WebApi.Utilities;
using VALNEVIK.AdvancedLive.Common.Auth;
using VALNEVIK.AdvancedLive.Configuration;
using VALNEVIK.AdvancedLive.Core.License;
using VALNEVIK.AdvancedLive.Core.Utils;
using VALNEVIK.AdvancedLive.Objects.CA;
using VALNEVIK.AdvancedLive.Objects.CA.DAC;
using VALNEVIK.AdvancedLive.Objects.CA.Descriptor;
using VALNEVIK.AdvancedLive.Objects.CA.Extensions;
using PX.Common;
using PX.Data;
using PX.Objects.CA;
using PX.Objects.Common;
using PX.Objects.GL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace VALNEVIK.MB.LegacyBankFeeds.DAC
{
    /// <summary>
    /// Graph extension that adds the unlinked-applications view, the dialog filter and the "Correct
    /// Links" action to the bank feed application list graph.
    /// </summary>
    public class MBBankFeedApplicationListProcessExt : PXGraphExtension<MBBankFeedApplicationListProcess>
    {
        /// <summary>
        /// Returning true keeps the extension active for every instance of the base graph, with no
        /// feature or setup check.
        /// </summary>
        public static bool IsActive() => true;

        [InjectDependency]
        public ICurrentUserInformationProvider CurrentUserInformationProvider { get; set; }

        /// <summary>
        /// The token provider and HTTP client factory are only passed on to
        /// BankFeedGatewayHttpClient in GetBankFeedGatewayHttpClient.
        /// </summary>
        [InjectDependency]
        protected IAccessTokenProvider AccessTokenProvider { get; set; }

        [InjectDependency]
        protected IHttpClientFactory HttpClientFactory { get; set; }

        /// <summary>
        /// Supplies the gateway base URL, read under the key "BankFeedGatewayUrl" each time a
        /// client is built.
        /// </summary>
        [InjectDependency]
        protected IApplicationSettings ApplicationSettings { get; set; }

        /// <summary>
        /// Supplies the license whose billing serial number identifies this site in every
        /// application request to the gateway.
        /// </summary>
        [InjectDependency]
        protected IMYOBLicenseGetter LicenseGetter { get; set; }

        // Unlinked Bank Feed Applications
        public PXSelect<MBBankFeedApplication, Where<MBBankFeedApplication.applicationID, IsNull, And<MBBankFeedApplication.cashAccountID, IsNotNull>>> UnlinkedApplications;

        /// <summary>
        /// Single-row filter behind the dialog; its Instructions field is filled in Initialize.
        /// </summary>
        public PXFilter<FixDialog> UnlinkedApplicationsDialog;

        public PXAction<MBBankFeedApplication> OpenPopup;

        /// <summary>
        /// Opens the dialog over the unlinked records and, on OK, runs the matching in a long
        /// operation; any other dialog result returns the current records unchanged.
        /// </summary>
        [PXUIField(DisplayName = "Correct Links", Visible = true)]
        [PXButton]
        protected virtual IEnumerable openPopup(PXAdapter adapter)
        {
            // Needed to allow the user to edit and update from the dialog
            UnlinkedApplications.AllowUpdate = true;
            // The same view is enabled for update in Initialize through Base.Applications; here it
            // is set on this view so the dialog grid can be edited.
            UnlinkedApplications.AllowSelect = true;
            // AskExt shows the dialog bound to UnlinkedApplications and returns the user's choice;
            // only OK continues to the matching.
            if (UnlinkedApplications.AskExt() == WebDialogResult.OK)
            {
                // Rows are read after the dialog closes, so account numbers and card digits edited
                // in the dialog are the values used for matching.
                var mbBankFeedApplications = UnlinkedApplications.Select().RowCast<MBBankFeedApplication>().ToList();
                // With nothing to link, no long operation is started and no gateway call is made.
                if (mbBankFeedApplications == null || mbBankFeedApplications.Count == 0) return adapter.Get();
                // The delegate runs after this request and works on this copy and its extension,
                // never on Base.
                var graph = Base.Clone();
                PXLongOperation.StartOperation(Base, delegate ()
                {
                    var ext = graph.GetExtension<MBBankFeedApplicationListProcessExt>();
                    // The gateway is queried inside the long operation, so both HTTP requests run
                    // as part of the background work.
                    var apiApplications = ext.GetAPIApplications();
                    // PXOperationCompletedException ends the operation with a message rather than
                    // an error, so an empty gateway result is reported as a normal outcome.
                    if (apiApplications?.Count() == 0)
                    {
                        throw new PXOperationCompletedException("No applications found in Bank Feed Gateway for this site");
                    }
                    // FixMissingLinks always finishes by throwing its own completion exception,
                    // which carries the log to the user.
                    FixMissingLinks(graph, mbBankFeedApplications, apiApplications);
                });
            }
            return adapter.Get();
        }

        /// <summary>
        /// Processes each unlinked record in turn: it picks one gateway application by the rules
        /// below, then links it only when no local record already holds that gateway ID. A record
        /// whose match is already taken is skipped without a log line.
        /// </summary>
        private static void FixMissingLinks(MBBankFeedApplicationListProcess graph, IEnumerable<MBBankFeedApplication> unlinkedApplications, IEnumerable<ApplicationDetail> apiApplications)
        {
            // Institutions are loaded once and searched by Id for every record; with none at all,
            // a PXException aborts before any record is touched.
            var institutions = graph.BankFeedApplicationService.GetFinancialInstitutions();
            if (institutions == null || institutions.Count() == 0)
            {
                throw new PXException("No Financial Institutions found in the system");
            }
            // Collects one line per linked or unmatched record; it becomes the completion message
            // at the end.
            var sbLog = new StringBuilder();
            foreach (var unlinkedApplication in unlinkedApplications)
            {
                var unlinkedAppExt = unlinkedApplication.GetExtension<MBBankFeedApplicationExt>();
                // A record whose FinancialInstitutionID matches no institution gets a null
                // institution and takes the bank-account path below.
                var institution = institutions.FirstOrDefault(x => x.Id == unlinkedApplication.FinancialInstitutionID);
                ApplicationDetail matchedApplication = null;

                // Credit-card records are matched only by passing "CR" as the jurisdiction
                // together with the four digits entered by the user; pass code and account-number
                // searches are not tried. The account-type text must match exactly and
                // case-sensitively.
                if (institution != null && institution.AccountType.Equals("BankFeed Credit Card Account", StringComparison.InvariantCulture))
                {
                    matchedApplication = SearchAPIApplication(apiApplications, unlinkedApplication.FinancialInstitutionID, "CR", unlinkedAppExt.UsrFourDigits);
                }
                else
                {
                    // The pass code is tried first for bank accounts; a blank AuthCode skips
                    // straight to the account-number searches.
                    if (!string.IsNullOrWhiteSpace(unlinkedApplication.AuthCode))
                    {
                        matchedApplication = SearchAPIByPassCode(apiApplications, unlinkedApplication.FinancialInstitutionID, unlinkedApplication.AuthCode.Trim());
                    }

                    // 1) Using the account number entered on this screen without - (hyphens)
                    if (matchedApplication == null && !string.IsNullOrWhiteSpace(unlinkedAppExt.UsrAccountNumber))
                    {
                        // The cash account is loaded for its currency; the jurisdiction is the
                        // first two letters of CuryID, e.g. "AUD" gives "AU" and "NZD" gives "NZ".
                        var cashAccount = GetCashAccount(graph, unlinkedApplication.CashAccountID);
                        if (cashAccount != null)
                        {
                            var jurisdiction = cashAccount?.CuryID.Substring(0, 2);
                            // The entered number is only trimmed, so it must already be in the
                            // plain, hyphen-free form that GetAccountNumber produces.
                            var accNumber = unlinkedAppExt.UsrAccountNumber.Trim();
                            matchedApplication = SearchAPIApplication(apiApplications, unlinkedApplication.FinancialInstitutionID, jurisdiction, accNumber);
                        }
                    }
                    // 2) Extract the account number from the Remittance Settings,
                    // 3) falling back to the External Reference No.
                    // Sample external reference No. Formats:
                    // AU - 000000 - 0000000
                    // NZ - 00 - 0000 - 0000000 - 00
                    if (matchedApplication == null)
                    {
                        // Any exception while extracting or searching for this record is traced
                        // and the record is treated as unmatched, so one bad record never stops
                        // the loop.
                        try
                        {
                            var (jurisdiction, extractedAccountNumber) = ExtractAccountNumberFromRemittanceSettings(graph, unlinkedApplication);

                            // ExtractAccountNumberFromRemittanceSettings returns an empty
                            // jurisdiction when no matching payment method detail starts with "AU"
                            // or "NZ"; the currency of the cash account is then used instead.
                            if (string.IsNullOrWhiteSpace(jurisdiction))
                            {
                                var cashAccount = GetCashAccount(graph, unlinkedApplication.CashAccountID);
                                jurisdiction = cashAccount?.CuryID.Substring(0, 2);
                            }

                            matchedApplication = SearchAPIApplication(apiApplications, unlinkedApplication.FinancialInstitutionID, jurisdiction, extractedAccountNumber);

                            // 3) Try the External Reference No. field
                            if (matchedApplication == null)
                            {
                                // The external reference search reuses the jurisdiction resolved
                                // above, whether it came from remittance settings or from the
                                // currency.
                                extractedAccountNumber = ExtractAccountNumberFromExternalReference(graph, unlinkedApplication, jurisdiction);
                                matchedApplication = SearchAPIApplication(apiApplications, unlinkedApplication.FinancialInstitutionID, jurisdiction, extractedAccountNumber);
                            }
                        }
                        catch (Exception ex)
                        {
                            PXTrace.WriteError(ex);
                        }
                    }
                }

                if (matchedApplication != null)
                {
                    // Looks for any local record that already carries the matched gateway ID; only
                    // when none exists is this record linked, so one gateway application is never
                    // linked to two records.
                    MBBankFeedApplication linkedApplication = new PXSelect<MBBankFeedApplication
                        , Where<MBBankFeedApplication.applicationID, Equal<Required<MBBankFeedApplication.applicationID>>>>(graph)
                        .SelectSingle(matchedApplication.Id);
                    if (linkedApplication == null)
                    {
                        // Fields are set on the in-memory row and then written by the direct
                        // database update below, not through the graph's cache and Persist.
                        unlinkedApplication.ApplicationID = matchedApplication.Id;
                        // IF feed already has an ID from a prior success skip it.
                        if (!unlinkedApplication.Result.Equals("C")) unlinkedApplication.Result = matchedApplication.GetResultId();

                        // Result is read after the assignment above, so a record kept at "C" never
                        // takes this branch.
                        if (matchedApplication.BankFeed?.Status == "Bank Feed Ready" && unlinkedApplication.Result.Equals("S"))
                        {
                            matchedApplication.BankFeed.Status = "Bank Feed - Ready for Activation";
                        }

                        // FeedID becomes null when the gateway application has no bank feed yet.
                        unlinkedApplication.FeedID = matchedApplication.BankFeed?.EntityReferenceNumber;
                        // A record already at Completed keeps that status; any other status is
                        // replaced with the one derived from the gateway application.
                        if (unlinkedApplication.StatusID != (int)BankFeedStatuses.Completed)
                            unlinkedApplication.StatusID = (int)matchedApplication.GetStatus();
                        unlinkedApplication.ExternalStatusMessageID = matchedApplication.GetExternalMessageId();

                        // The link is written to the application row first, then the detail row is
                        // inserted or updated; both writes go straight to the database, and their
                        // boolean results are not checked.
                        UpdateUnlinkedBankFeedApplication(unlinkedApplication, sbLog);
                        UpdateApplicationDetails(graph, unlinkedApplication, matchedApplication);
                    }
                }
                else sbLog.AppendLine(string.Format("No matching application found in Bank Feed Gateway for Application {0} with CashAccountID {1}", unlinkedApplication.RefNbr, unlinkedApplication.CashAccountID));
            }
            // Thrown even when every match was skipped and the log is empty; this exception is how
            // the log reaches the user.
            throw new PXOperationCompletedException(sbLog.ToString());
        }

        /// <summary>
        /// Writes the link fields of one application row, restricted by its ID, and returns the
        /// bool from PXDatabase.Update. The log line is added before the write, so it appears
        /// whatever the update's result.
        /// </summary>
        private static bool UpdateUnlinkedBankFeedApplication(MBBankFeedApplication unlinkedApplication, StringBuilder sbLog)
        {
            sbLog.AppendLine("Linking Application " + unlinkedApplication.RefNbr + " to ApplicationID " + unlinkedApplication.ApplicationID + " and FeedID " + unlinkedApplication.FeedID);
            return PXDatabase.Update<MBBankFeedApplication>(new PXDataFieldParam[] {
                    new PXDataFieldAssign<MBBankFeedApplication.applicationID>(PXDbType.NVarChar, unlinkedApplication.ApplicationID),
                    new PXDataFieldAssign<MBBankFeedApplication.feedID>(PXDbType.NVarChar, unlinkedApplication.FeedID),
                    new PXDataFieldAssign<MBBankFeedApplication.result>(PXDbType.NVarChar, unlinkedApplication.Result),
                    new PXDataFieldAssign<MBBankFeedApplication.statusID>(PXDbType.NVarChar, unlinkedApplication.StatusID),
                    new PXDataFieldAssign<MBBankFeedApplication.externalStatusMessageID>(PXDbType.NVarChar, unlinkedApplication.ExternalStatusMessageID),
                    new PXDataFieldRestrict<MBBankFeedApplication.iD>(PXDbType.Int, unlinkedApplication.ID),
                });
        }

        /// <summary>
        /// Upserts the detail row that shares its ID with the application row, copying account and
        /// card fields from the gateway application.
        /// </summary>
        private static bool UpdateApplicationDetails(PXGraph graph, MBBankFeedApplication unlinkedApplication, ApplicationDetail applicationDetail)
        {
            MBBankFeedApplicationDetail appDetail = new PXSelect<MBBankFeedApplicationDetail
                , Where<MBBankFeedApplicationDetail.iD, Equal<Required<MBBankFeedApplicationDetail.iD>>>>(graph)
                .SelectSingle(unlinkedApplication.ID);
            var isNew = false;
            // No existing detail row means an insert below; otherwise every column is overwritten
            // by an update.
            if (appDetail == null)
            {
                appDetail = new MBBankFeedApplicationDetail();
                isNew = true;
            }

            appDetail.ID = unlinkedApplication.ID;
            appDetail.AccountName = applicationDetail.BankAccount?.AccountName;
            // Account number and all three BSB values are encrypted with RSACryptoUtils before
            // storage; name, suffix, branch name and card fields are stored as received.
            appDetail.AccountNumber = RSACryptoUtils.Encrypt(applicationDetail.BankAccount?.AccountNumber);
            appDetail.AccountSuffix = applicationDetail.BankAccount?.AccountSuffix;
            appDetail.BranchName = applicationDetail.BankAccount?.BranchName;
            appDetail.BSB = RSACryptoUtils.Encrypt(applicationDetail.BankAccount?.BSB);
            appDetail.BSBBank = RSACryptoUtils.Encrypt(applicationDetail.BankAccount?.BSBBank);
            appDetail.BSBBranch = RSACryptoUtils.Encrypt(applicationDetail.BankAccount?.BSBBranch);
            // Card fields come from CreditCard; for a bank-account match they are null, and on
            // update they overwrite any values stored before.
            appDetail.LastFourDigits = applicationDetail.CreditCard?.LastFourDigits;
            appDetail.NameOnCard = applicationDetail.CreditCard?.NameOnCard;

            // The insert sets the ID column explicitly, so the detail row keeps the application
            // row's ID as its key.
            if (isNew)
            {
                return PXDatabase.Insert<MBBankFeedApplicationDetail>(
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.iD>(PXDbType.Int, appDetail.ID),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.accountName>(PXDbType.NVarChar, appDetail.AccountName),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.accountNumber>(PXDbType.NVarChar, appDetail.AccountNumber),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.accountSuffix>(PXDbType.NVarChar, appDetail.AccountSuffix),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.branchName>(PXDbType.NVarChar, appDetail.BranchName),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.bSB>(PXDbType.NVarChar, appDetail.BSB),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.bSBBank>(PXDbType.NVarChar, appDetail.BSBBank),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.bSBBranch>(PXDbType.NVarChar, appDetail.BSBBranch),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.lastFourDigits>(PXDbType.NVarChar, appDetail.LastFourDigits),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.nameOnCard>(PXDbType.NVarChar, appDetail.NameOnCard)
                    );
            }
            // The update is restricted by ID and assigns the same ten columns as the insert.
            return PXDatabase.Update<MBBankFeedApplicationDetail>(
                    new PXDataFieldRestrict<MBBankFeedApplicationDetail.iD>(PXDbType.Int, appDetail.ID),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.accountName>(PXDbType.NVarChar, appDetail.AccountName),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.accountNumber>(PXDbType.NVarChar, appDetail.AccountNumber),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.accountSuffix>(PXDbType.NVarChar, appDetail.AccountSuffix),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.branchName>(PXDbType.NVarChar, appDetail.BranchName),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.bSB>(PXDbType.NVarChar, appDetail.BSB),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.bSBBank>(PXDbType.NVarChar, appDetail.BSBBank),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.bSBBranch>(PXDbType.NVarChar, appDetail.BSBBranch),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.lastFourDigits>(PXDbType.NVarChar, appDetail.LastFourDigits),
                    new PXDataFieldAssign<MBBankFeedApplicationDetail.nameOnCard>(PXDbType.NVarChar, appDetail.NameOnCard)
                );
        }

        /// <summary>
        /// Returns the cash account with the given ID, or null when there is none.
        /// </summary>
        private static CashAccount GetCashAccount(PXGraph graph, int? cashAccountID)
        {
            return new PXSelect<CashAccount
                , Where<CashAccount.cashAccountID, Equal<Required<CashAccount.cashAccountID>>>>(graph)
                .SelectSingle(cashAccountID);
        }

        /// <summary>
        /// Searches for Remittance and Acct Info through all payment methods assigned to the application's cash account, reliable for the case an account has multiple payment methods / bank details assigned to it.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="unlinkedApplication"></param>
        /// <returns>(Jurisdiction, BankAccountNumber) format. Jurisdiction = "AU" or "NZ"</returns>
        private static (string, string) ExtractAccountNumberFromRemittanceSettings(MBBankFeedApplicationListProcess graph, MBBankFeedApplication unlinkedApplication)
        {
            // Joins each cash-account detail value to its payment-method detail definition and
            // keeps only definitions used for cash accounts, across every payment method on the
            // account.
            var paymentMethodRecords = PXSelectJoin<CashAccountPaymentMethodDetail,
                InnerJoin<PaymentMethodDetail,
                    On<PaymentMethodDetail.paymentMethodID, Equal<CashAccountPaymentMethodDetail.paymentMethodID>,
                        And<PaymentMethodDetail.detailID, Equal<CashAccountPaymentMethodDetail.detailID>>>>,
                Where<CashAccountPaymentMethodDetail.cashAccountID, Equal<Required<CashAccountPaymentMethodDetail.cashAccountID>>,
                  And<PaymentMethodDetail.useFor, Equal<PaymentMethodDetailUsage.useForCashAccount>>>>.Select(graph, unlinkedApplication.CashAccountID);

            // Detail rows are recognised by a case-sensitive substring of their description, so
            // any description containing these words qualifies.
            var bankAccountNumberDescr = @"Account Number";
            var bsbDescr = @"BSB Number";
            var jurisdiction = string.Empty;
            var fullAccNumber = string.Empty;
            var bankBranchAccNumber = string.Empty;
            // Later rows overwrite earlier values, so with several AU or NZ methods on one account
            // the last row seen decides the jurisdiction and numbers.
            foreach (PXResult<CashAccountPaymentMethodDetail, PaymentMethodDetail> pmd in paymentMethodRecords)
            {
                (CashAccountPaymentMethodDetail cashAccountPaymentMethodDetail, PaymentMethodDetail paymentMethodDetail) = pmd;
                if (cashAccountPaymentMethodDetail == null || paymentMethodDetail == null)
                {
                    continue;
                }
                if (cashAccountPaymentMethodDetail.PaymentMethodID == null || paymentMethodDetail.Descr == null)
                {
                    continue;
                }
                if (!paymentMethodDetail.Descr.Contains(bankAccountNumberDescr, StringComparison.InvariantCulture) &&
                    !paymentMethodDetail.Descr.Contains(bsbDescr, StringComparison.InvariantCulture))
                {
                    continue;
                }

                // AU
                if (cashAccountPaymentMethodDetail.PaymentMethodID.StartsWith("AU", StringComparison.InvariantCulture))
                {
                    jurisdiction = "AU";
                    if (paymentMethodDetail.Descr.Contains(bankAccountNumberDescr, StringComparison.InvariantCulture))
                    {
                        fullAccNumber = cashAccountPaymentMethodDetail.DetailValue.Trim();
                    }
                    else if (paymentMethodDetail.Descr.Contains(bsbDescr, StringComparison.InvariantCulture))
                    {
                        // BSB hyphens are removed, e.g. "123-456" becomes "123456".
                        if (cashAccountPaymentMethodDetail.DetailValue.Contains("-", StringComparison.InvariantCulture))
                            bankBranchAccNumber = cashAccountPaymentMethodDetail.DetailValue.Trim().Replace("-", string.Empty);
                        else
                            bankBranchAccNumber = cashAccountPaymentMethodDetail.DetailValue.Trim();
                    }
                }
                // NZ
                else if (cashAccountPaymentMethodDetail.PaymentMethodID.StartsWith("NZ", StringComparison.InvariantCulture))
                {
                    // For NZ only the account-number row is used; the full number already includes
                    // bank and branch, so BSB rows are ignored.
                    jurisdiction = "NZ";
                    if (paymentMethodDetail.Descr.Contains(bankAccountNumberDescr, StringComparison.InvariantCulture))
                    {
                        fullAccNumber = Tools.Replace(cashAccountPaymentMethodDetail.DetailValue.Trim(), "-", string.Empty, StringComparison.InvariantCulture);
                        if (fullAccNumber.Length == 15) // pad the 2 digit suffix to 3 digits so the number becomes 16 chars long (13 + 3)
                        {
                            // Example: "12-3456-7890123-45" becomes "123456789012345" (15 chars),
                            // then "1234567890123" + "045" = "1234567890123045"; a 16-char number
                            // skips this padding.
                            var transactionCode = fullAccNumber.Substring(13, 2).Trim();
                            var remainderAcctNo = fullAccNumber.Substring(0, 13).Trim();
                            fullAccNumber = $"{remainderAcctNo}{transactionCode.PadLeft(3, '0')}"; // no harm on already 3 digit strings
                        }
                    }
                }
            }

            // Example: BSB "123456" and account "7890123" give "1234567890123". Joining after the
            // loop makes the order of the two rows irrelevant.
            if (jurisdiction == "AU")
                fullAccNumber = bankBranchAccNumber + fullAccNumber;

            // Returns two empty strings when no qualifying row was found.
            return (jurisdiction, fullAccNumber);
        }

        /// <summary>
        /// Extract BSB and Account number from CashAccount.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="unlinkedApplication"></param>
        /// <param name="jurisdiction"></param>
        /// <returns>Account number without dashes. Jurisdiction = "AU" or "NZ"</returns>
        private static string ExtractAccountNumberFromExternalReference(MBBankFeedApplicationListProcess graph, MBBankFeedApplication unlinkedApplication, string jurisdiction)
        {
            // The cash account is read again here, and the currency fallback is applied again when
            // the caller passed no jurisdiction.
            var cashAccount = GetCashAccount(graph, unlinkedApplication.CashAccountID);
            if (string.IsNullOrWhiteSpace(jurisdiction)) jurisdiction = cashAccount.CuryID.Substring(0, 2);
            // Sample external reference No. Formats:
            // AU - 000000 - 0000000
            // NZ - 00 - 0000 - 0000000 - 00
            var auRegex = @"\d{6}-\d{6,10}"; // AU - 123456-1234567
            // The NZ pattern accepts a 2- or 3-digit suffix, so both 15- and 16-digit results can
            // come out of it.
            var nzRegex = @"\d{2}-\d{4}-\d{7}-\d{2,3}"; // NZ - 12-1234-1234567-123
            var extRef = cashAccount.ExtRefNbr?.Trim() ?? string.Empty;
            // The match is not anchored, so the first qualifying substring anywhere in ExtRefNbr
            // is used; any jurisdiction other than "AU" gets the NZ pattern. Example AU: "Main
            // 123456-7890123" yields "1234567890123".
            var regexMatch = Regex.Match(extRef, jurisdiction == "AU" ? auRegex : nzRegex);
            // Without a match the result is an empty string.
            var extractedAccountNumber = regexMatch.Success ? Tools.Replace(regexMatch.Value, "-", string.Empty, StringComparison.InvariantCulture) : string.Empty;
            if (jurisdiction == "NZ")
            {
                // Same suffix padding as for remittance settings, e.g. "12-3456-7890123-45" gives
                // "1234567890123045".
                if (extractedAccountNumber.Length == 15)
                {
                    var transactionCode = extractedAccountNumber.Substring(13, 2);
                    var remainderAcctNo = extractedAccountNumber.Substring(0, 13);
                    extractedAccountNumber = $"{remainderAcctNo}{transactionCode.PadLeft(3, '0')}"; // no harm on already 3 digit strings
                }
            }
            return extractedAccountNumber;
        }

        /// <summary>
        /// Performs search on API results with matching criteria of financialInstitutionId and accountNumber, with the API account number converted to the jurisdictional format.
        /// </summary>
        /// <param name="apiApplications"></param>
        /// <param name="financialInstitutionID"></param>
        /// <param name="jurisdiction">AU or NZ</param>
        /// <param name="accountNumber">plain number without dashes</param>
        /// <returns></returns>
        private static ApplicationDetail SearchAPIApplication(IEnumerable<ApplicationDetail> apiApplications, string financialInstitutionID, string jurisdiction, string accountNumber)
        {
            // Returns the first application whose institution ID and jurisdiction-formatted
            // account number both match exactly; with duplicates, list order decides, and entries
            // from the request without the product header come first.
            return apiApplications.FirstOrDefault(x => x.FinancialInstitutionId == financialInstitutionID && x.GetAccountNumber(jurisdiction) == accountNumber);
        }

        // PassCode is matched against the application's AuthCode
        private static ApplicationDetail SearchAPIByPassCode(IEnumerable<ApplicationDetail> apiApplications, string financialInstitutionID, string passCode)
        {
            // Exact, case-sensitive match on the institution and the pass code; the caller trims
            // AuthCode before passing it.
            return apiApplications.FirstOrDefault(x => x.FinancialInstitutionId == financialInstitutionID && x.PassCode == passCode);
        }

        /// <summary>
        /// Returns the dialog's instruction text; it is assigned to the filter in Initialize.
        /// </summary>
        private string GetInstructions()
        {
            return @"If feed is a Bank Account, we will attempt to find the correct application id and feed id by searching for a matching account number. 
1. Using the account number entered on this screen without - (hyphens) 
2. If the associated Cash Account has an account number stored on Remmitance Settings, this number will be used.

3. When there is no Bank Account number stored in Remittance Settings or no matching application was found on the BankFeed Gateway, the account number will be extracted from the External Reference No. field of the associated Cash Accounts. 
For Australia the following format is supported: 000000-0000000 
For New Zealand the following format is supported: 00-0000-0000000-00 or 00-0000-0000000-000

If feed is a Credit Card: enter the last 4 digits of the card in the Credit Card Last 4 Digits column

Clik OK";
        }

        /// <summary>
        /// Builds a new gateway client on each call; the flag decides whether the product header is
        /// added to its requests.
        /// </summary>
        private BankFeedGatewayHttpClient GetBankFeedGatewayHttpClient(bool addProductHeader)
        {
            var config = new BankFeedGatewayConfig
            {
                Url = ApplicationSettings["BankFeedGatewayUrl"],
                Audience = "bankfeeds-gateway",
                ProductHeaderNeeded = addProductHeader,
            };
            var httpClient = new BankFeedGatewayHttpClient(HttpClientFactory, AccessTokenProvider, config);
            return httpClient;
        }

        /// <summary>
        /// Retrieves the applications of this site from the Bank Feed Gateway, requested without and with the product header.
        /// </summary>
        /// <returns></returns>
        protected IEnumerable<ApplicationDetail> GetAPIApplications()
        {
            var applications = new List<ApplicationDetail>();
            // One request object carrying the license's billing serial number is used for both
            // calls.
            var applicationsRequest = new ApplicationsRequest { SerialNumber = LicenseGetter.GetLicense().Billing.SerialNumber };

            var httpClient = GetBankFeedGatewayHttpClient(false);
            var applicationResponse = httpClient.GetApplications(applicationsRequest);
            // A null response, or null or empty Items, adds nothing. Results from both calls are
            // appended without removing duplicates, so an application returned twice appears
            // twice.
            if (applicationResponse?.Items != null && applicationResponse.Items.Count > 0)
            {
                applications.AddRange(applicationResponse.Items);
            }

            // Repeat the request with the product header
            httpClient = GetBankFeedGatewayHttpClient(true);
            // The second call repeats the same request with the product header, and its results
            // follow those of the first call in the list.
            var productHeaderApplicationsResponse = httpClient.GetApplications(applicationsRequest);
            if (productHeaderApplicationsResponse?.Items != null && productHeaderApplicationsResponse.Items.Count > 0)
            {
                applications.AddRange(productHeaderApplicationsResponse.Items);
            }

            return applications;
        }

        /// <summary>
        /// Runs on every graph initialisation, so the dialog always shows the current instruction
        /// text.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            UnlinkedApplicationsDialog.Current.Instructions = GetInstructions();
            //The Applications DataView is the one that has access to the Edit and Update button. We need to enable it to have the edit feature on the popup dialog
            Base.Applications.AllowUpdate = true;
            // Without these settings the framework would keep the main view read-only.
            Base.Applications.AllowSelect = true;
        }

        /// <summary>
        /// Unlocks the two user-entered matching fields on every displayed row, so account numbers
        /// and card digits can be typed in the dialog whatever the rest of the row allows.
        /// </summary>
        protected virtual void _(Events.RowSelected<MBBankFeedApplication> e)
        {
            if (e.Row is null) return;
            PXUIFieldAttribute.SetReadOnly<MBBankFeedApplicationExt.usrAccountNumber>(e.Cache, e.Row, false);
            PXUIFieldAttribute.SetReadOnly<MBBankFeedApplicationExt.usrFourDigits>(e.Cache, e.Row, false);
            PXUIFieldAttribute.SetEnabled<MBBankFeedApplicationExt.usrAccountNumber>(e.Cache, e.Row, true);
            PXUIFieldAttribute.SetEnabled<MBBankFeedApplicationExt.usrFourDigits>(e.Cache, e.Row, true);
        }

        /// <summary>
        /// Gets the bank feed user key of the current logged user.
        /// </summary>
        /// <returns>
        /// The current user key.
        /// </returns>
        private string GetUserKeyForCurrentUser()
        {
            // Without a current user ID the key is an empty string; otherwise it is looked up in
            // MBCABankFeedUser by that ID, and a missing row also yields an empty string.
            var userId = CurrentUserInformationProvider.GetUserId();

            if (!userId.HasValue)
            {
                return string.Empty;
            }

            // Gets the user key from the id
            var mbcaUser = new PXSelect<MBCABankFeedUser, Where<MBCABankFeedUser.userID, Equal<Required<MBCABankFeedUser.userID>>>>(Base)
                .SelectSingle(userId);
            return mbcaUser == null ? string.Empty : mbcaUser.UserKey;
        }
    }
} // END namespace
