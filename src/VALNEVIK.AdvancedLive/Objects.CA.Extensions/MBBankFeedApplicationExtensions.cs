/*
 * Reads an application's stored StatusID as BankFeedStatuses. A null StatusID throws, and an
 * unlisted number passes through without a name.
 */
using VALNEVIK.AdvancedLive.Objects.CA.DAC;
using VALNEVIK.AdvancedLive.Objects.CA.Descriptor;

namespace VALNEVIK.AdvancedLive.Objects.CA.Extensions
{
    public static class MBBankFeedApplicationExtensions
    {
        public static BankFeedStatuses GetStatus(this MBBankFeedApplication application) => (BankFeedStatuses)application.StatusID;
    }
}
