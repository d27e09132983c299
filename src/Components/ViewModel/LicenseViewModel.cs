/*
 * Turns an encrypted license request into a license key. DecodeInfo decrypts LicenseInformation,
 * reads its "license" entry into License, shows the whole payload as indented JSON, and then calls
 * ApplyLicense. ApplyLicense serializes License and encrypts it into LicenseKey, using the public
 * key and the tenant's secret. LicenseBought sets both expiry dates to one year from now, in UTC.
 * Errors are shown as a localized snackbar message instead of being thrown.
 */
using jalmevio.BusinessLayer;
using jalmevio.Components.Generic;
using jalmevio.Data;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace jalmevio.Components.ViewModel
{
    public class LicenseViewModel : ViewModelBase
    {
        #region Private
        private readonly ILogger<LicenseViewModel> _Logger;
        private readonly ILicenseServer _LicenseServer;
        private readonly ISnackbar _SnackbarService;
        private readonly IStringLocalizer<Main> L;
        #endregion

        #region Public
        public string LicenseInformation { get; set; } = string.Empty;
        public string LicenseInformationDecoded { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public License License { get; set; } = new License();
        #endregion
        #region Methods
        public LicenseViewModel(ILogger<LicenseViewModel> logger, ILicenseServer licenseServer, ISnackbar snackbarService, IStringLocalizer<Main> stringLocalizer)
        {
            _Logger = logger;
            _LicenseServer = licenseServer;
            _SnackbarService = snackbarService;
            L = stringLocalizer;
        }

        public void LicenseBought()
        {
            License.ExpirationDate = DateTime.UtcNow.AddYears(1);
            License.SupportExpirationDate = DateTime.UtcNow.AddYears(1);
        }

        public void ApplyLicense()
        {
            try
            {
                // GetSecret is waited on by blocking on Result. LicenseKey is assigned only if
                // encryption succeeds, so a failure keeps the previous key.
                LicenseKey = EncryptionHelper.EncryptForCustomer(
                    JsonSerializer.Serialize(License),
                    License.PublicKey,
                    _LicenseServer.GetSecret(License.TenantId).Result);
            }
            catch (Exception ex)
            {
                _SnackbarService.Add($"{L["Failed"]}: {ex.Message}");
            }
        }

        public void DecodeInfo()
        {
            try
            {
                // Resets the license and the decoded text first, so a failed decode does not leave
                // the previous request's values on screen.
                License = new License();
                LicenseInformationDecoded = "";
                var data = EncryptionHelper.DecryptForTORBELIX(LicenseInformation);
                var map = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(data);
                // A JSON null payload deserializes to null. In that case nothing more is set and
                // no key is produced.
                if (map == null)
                {
                    return;
                }
                // If the "license" entry is missing, the lookup throws KeyNotFoundException, and
                // the catch reports it.
                License = JsonSerializer.Deserialize<License>(map["license"].ToString()) ?? new License();
                License.TenantId = _LicenseServer.GetSecret(License.TenantId).Result;
                LicenseInformationDecoded = JsonSerializer.Serialize(JsonSerializer.Deserialize<JsonElement>(data),
                                                                     new JsonSerializerOptions() { WriteIndented = true });
                ApplyLicense();
            }
            catch (Exception ex)
            {
                _SnackbarService.Add($"{L["Failed"]}: {ex.Message}");
            }
        }
        #endregion
    }
}
