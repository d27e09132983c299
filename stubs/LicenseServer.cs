// Stand-in for the maker's licence server, which can't be had here (compiled into the app).
// It always refuses: no licence is valid, no key is accepted and no secret is handed out.
// Only the licence request that a customer mails to the maker is made for real.
using System.Text.Json;

namespace jalmevio.BusinessLayer
{
    public class LicenseServer : ILicenseServer
    {
        public Task<string> GetSecret(string tenantId) =>
            throw new InvalidOperationException("The licence server refused the request");

        public Task<(License license, bool valid, DateTime expiration)> GetLicense() =>
            Task.FromResult((new License(), false, DateTime.MinValue));

        public Task ApplyLicense(string key) =>
            throw new InvalidOperationException("The licence server refused the key");

        public Task<string> GetNecassaryLicenseInformation(License license) =>
            Task.FromResult(EncryptionHelper.EncryptAES(JsonSerializer.Serialize(new { license })));
    }
}
