/*
 * Values run from 1 to 5 and are cast from an application's StatusID.
 */
namespace VALNEVIK.AdvancedLive.Objects.CA.Descriptor
{
    public enum BankFeedStatuses { Pending = 1, Ready, Completed, Cancelled, Failed }
}
