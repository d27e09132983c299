/*
 * Declares the licence calls: a tenant's secret, the current licence with its validity and expiry,
 * applying a key, and request information.
 */
namespace jalmevio.BusinessLayer
{
    public interface ILicenseServer
    {
        Task<string> GetSecret(string tenantId);
        Task<(License license, bool valid, DateTime expiration)> GetLicense();
        Task ApplyLicense(string key);
        Task<string> GetNecassaryLicenseInformation(License license);
    }
}
