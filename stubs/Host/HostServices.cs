// Stand-ins for what the host program and its sign-in service hand in: access token, site licence serial number, current user.
using PX.Data;
using System;
using System.Threading.Tasks;
using VALNEVIK.AdvancedLive.Common.Auth;
using VALNEVIK.AdvancedLive.Core.License;

namespace LegacyBankFeeds.Host
{
    public class AccessTokenProvider : IAccessTokenProvider
    {
        /// <summary>
        /// The token is built from the audience and a fresh GUID with a one-hour expiry, so no
        /// sign-in service is asked and every request succeeds.
        /// </summary>
        public Task<(string AccessToken, DateTimeOffset ExpiresAt)> RequestAccessTokenAsync(RequestaAccessTokenOptions options) =>
            Task.FromResult(($"{options.Audience}.{Guid.NewGuid():N}", DateTimeOffset.UtcNow.AddHours(1)));
    }

    public class LicenseGetter : IMYOBLicenseGetter
    {
        private readonly string _serialNumber;
        public LicenseGetter(string serialNumber) { _serialNumber = serialNumber; }
        public License GetLicense() => new License { Billing = new Billing { SerialNumber = _serialNumber } };
    }

    public class CurrentUserInformationProvider : ICurrentUserInformationProvider
    {
        private readonly Guid? _userId;
        public CurrentUserInformationProvider(Guid? userId) { _userId = userId; }
        public Guid? GetUserId() => _userId;
    }
}
