/*
 * Contract for getting a license, whose only data here is the billing serial number.
 */
namespace VALNEVIK.AdvancedLive.Core.License
{
    public interface IMYOBLicenseGetter
    {
        License GetLicense();
    }

    public class License
    {
        public Billing Billing { get; set; }
    }

    public class Billing
    {
        public string SerialNumber { get; set; }
    }
}
