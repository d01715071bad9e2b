// Stand-in for the Acumatica framework (PX.Common, PX.Objects): IsIn and the cash account records.
using PX.Data;
using PX.Data.BQL;
using System.Linq;

namespace PX.Common
{
    public static class EnumerableExtensions
    {
        public static bool IsIn<T>(this T value, params T[] values) => values.Contains(value);
    }
}

// The customization imports these two namespaces and uses nothing in them; a namespace needs a type to exist in an assembly.
namespace PX.Objects.Common { internal static class Namespace { } }
namespace PX.Objects.GL { internal static class Namespace { } }

namespace PX.Objects.CA
{
    public class CashAccount : IBqlTable
    {
        public int? CashAccountID { get; set; } public abstract class cashAccountID : BqlInt.Field<cashAccountID> { }
        /// <summary>
        /// Unlike Acumatica's CashAccount, CuryID and ExtRefNbr have no BQL field classes here, so
        /// BQL can name only CashAccountID.
        /// </summary>
        public string CuryID { get; set; }
        public string ExtRefNbr { get; set; }
    }

    public class CashAccountPaymentMethodDetail : IBqlTable
    {
        public int? CashAccountID { get; set; } public abstract class cashAccountID : BqlInt.Field<cashAccountID> { }
        public string PaymentMethodID { get; set; } public abstract class paymentMethodID : BqlString.Field<paymentMethodID> { }
        public string DetailID { get; set; } public abstract class detailID : BqlString.Field<detailID> { }
        public string DetailValue { get; set; }
    }

    public class PaymentMethodDetail : IBqlTable
    {
        public string PaymentMethodID { get; set; } public abstract class paymentMethodID : BqlString.Field<paymentMethodID> { }
        public string DetailID { get; set; } public abstract class detailID : BqlString.Field<detailID> { }
        public string UseFor { get; set; } public abstract class useFor : BqlString.Field<useFor> { }
        public string Descr { get; set; }
    }

    public static class PaymentMethodDetailUsage
    {
        public class useForCashAccount : BqlString.Constant<useForCashAccount> { public useForCashAccount() : base("C") { } }
    }
}
