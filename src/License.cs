/*
 * Licence data: the customer details edited on the Settings page, the licence and support
 * expiration dates, the tenant and a public key. The string fields start empty rather than null,
 * and both consent switches start off.
 */
namespace jalmevio
{
    public class License
    {
        public string CompanyNumber { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string UIDNumber { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public bool AcceptMailings { get; set; } = false;
        public bool AcceptLicense { get; set; } = false;
        public DateTime ExpirationDate { get; set; }
        public DateTime SupportExpirationDate { get; set; }
        public string TenantId { get; set; } = string.Empty;
        public string PublicKey { get; set; } = string.Empty;
    }
}
