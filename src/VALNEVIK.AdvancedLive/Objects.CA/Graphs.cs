/*
 * Two graphs over bank feed applications. The maintenance graph has views for applications and
 * subscriptions, plus Save and Refresh. The list graph gets its application service injected when
 * it is created. Refresh clears current rows and pending changes before returning the adapter's
 * records.
 */
using PX.Data;
using System.Collections;
using VALNEVIK.AdvancedLive.Objects.CA.DAC;
using VALNEVIK.AdvancedLive.Objects.CA.Services.Contracts;

namespace VALNEVIK.AdvancedLive.Objects.CA
{
    public class MBBankFeedApplicationMaint : PXGraph
    {
        public PXSelect<MBBankFeedApplication> Applications;
        public PXSelect<MBBankFeedSubscription> Subscriptions;
        public PXSave<MBBankFeedApplication> Save;
        public PXAction<MBBankFeedApplication> Refresh;

        protected virtual IEnumerable refresh(PXAdapter adapter)
        {
            Clear();
            return adapter.Get();
        }
    }

    public class MBBankFeedApplicationListProcess : PXGraph
    {
        public PXSelect<MBBankFeedApplication> Applications;

        [InjectDependency]
        public IBankFeedApplicationService BankFeedApplicationService { get; set; }
    }
}
