/*
 * Extends MBBankFeedApplication with two unbound, Unicode string fields for a card's last four
 * digits and an account number, exposed as BQL fields for queries.
 */
using VALNEVIK.AdvancedLive.Objects.CA.DAC;
using PX.Data;
using System;

namespace VALNEVIK.MB.LegacyBankFeeds.DAC
{
    [Serializable]
    [PXHidden]
    public sealed class MBBankFeedApplicationExt : PXCacheExtension<MBBankFeedApplication>
    {
        public static bool IsActive() => true;

        #region UsrFourDigits
        /// <summary>
        /// This holds at most 4 characters.
        /// </summary>
        [PXString(4, IsUnicode = true)]
        [PXUIField(DisplayName = "Credit Card Last 4 Digits")]
        public string UsrFourDigits { get; set; }
        public abstract class usrFourDigits : PX.Data.BQL.BqlString.Field<usrFourDigits> { }
        #endregion

        #region UsrAccountNumber
        /// <summary>
        /// This holds at most 16 characters.
        /// </summary>
        [PXString(16, IsUnicode = true)]
        [PXUIField(DisplayName = "Account Number")]
        public string UsrAccountNumber { get; set; }
        public abstract class usrAccountNumber : PX.Data.BQL.BqlString.Field<usrAccountNumber> { }
        #endregion
    }
}
