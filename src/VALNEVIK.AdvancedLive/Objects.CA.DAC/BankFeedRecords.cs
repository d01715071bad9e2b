/*
 * Records for bank feed applications, the account or card details taken from the gateway,
 * subscriptions and per-user gateway keys. Each nested abstract class names a field for BQL
 * queries and maps to the property with the same name but an upper-case first letter. Properties
 * without such a class, like RefNbr, have no field a query condition can name.
 */
using PX.Data;
using PX.Data.BQL;
using System;

namespace VALNEVIK.AdvancedLive.Objects.CA.DAC
{
    public class MBBankFeedApplication : IBqlTable
    {
        public int? ID { get; set; } public abstract class iD : BqlInt.Field<iD> { }
        public string RefNbr { get; set; }
        public string ApplicationID { get; set; } public abstract class applicationID : BqlString.Field<applicationID> { }
        public int? CashAccountID { get; set; } public abstract class cashAccountID : BqlInt.Field<cashAccountID> { }
        public string FinancialInstitutionID { get; set; }
        public string AuthCode { get; set; }
        public string FeedID { get; set; } public abstract class feedID : BqlString.Field<feedID> { }
        public string Result { get; set; } public abstract class result : BqlString.Field<result> { }
        /// <summary>
        /// Cast to BankFeedStatuses by GetStatus, so this should hold 1 to 5. A null value makes
        /// that cast throw.
        /// </summary>
        public int? StatusID { get; set; } public abstract class statusID : BqlInt.Field<statusID> { }
        public int? ExternalStatusMessageID { get; set; } public abstract class externalStatusMessageID : BqlInt.Field<externalStatusMessageID> { }
    }

    public class MBBankFeedApplicationDetail : IBqlTable
    {
        public int? ID { get; set; } public abstract class iD : BqlInt.Field<iD> { }
        public string AccountName { get; set; } public abstract class accountName : BqlString.Field<accountName> { }
        public string AccountNumber { get; set; } public abstract class accountNumber : BqlString.Field<accountNumber> { }
        public string AccountSuffix { get; set; } public abstract class accountSuffix : BqlString.Field<accountSuffix> { }
        public string BranchName { get; set; } public abstract class branchName : BqlString.Field<branchName> { }
        public string BSB { get; set; } public abstract class bSB : BqlString.Field<bSB> { }
        public string BSBBank { get; set; } public abstract class bSBBank : BqlString.Field<bSBBank> { }
        public string BSBBranch { get; set; } public abstract class bSBBranch : BqlString.Field<bSBBranch> { }
        public string LastFourDigits { get; set; } public abstract class lastFourDigits : BqlString.Field<lastFourDigits> { }
        public string NameOnCard { get; set; } public abstract class nameOnCard : BqlString.Field<nameOnCard> { }
    }

    public class MBBankFeedSubscription : IBqlTable
    {
        public string SubscriptionID { get; set; }
        public string FeedID { get; set; } public abstract class feedID : BqlString.Field<feedID> { }
        public int? CashAccountID { get; set; } public abstract class cashAccountID : BqlInt.Field<cashAccountID> { }
        public bool? Active { get; set; }
    }

    public class MBCABankFeedUser : IBqlTable
    {
        public Guid? UserID { get; set; } public abstract class userID : BqlGuid.Field<userID> { }
        public string UserKey { get; set; }
    }
}
