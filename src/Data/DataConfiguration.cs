using System.Text.Json.Serialization;
namespace jalmevio.Data
{
    /// <summary>
    /// Holds the load and Data Lake delete options for one table. The activation flags and the
    /// delete options are linked through SetDeleted.
    /// </summary>
    public class DataTable
    {
        private bool _ActivateAuditdata = false;
        private bool _ActivateTabledata = false;
        private DateTime _DataRead = new();
        public bool ActivateAuditdata  // SQL for data to be loaded is created
        {
            get { return _ActivateAuditdata; }
            set { _ActivateAuditdata = value; SetDeleted(); }
        }
        public bool ActivateTabledata  // SQL for data to be loaded is created
        {
            get { return _ActivateTabledata; }
            set { _ActivateTabledata = value; SetDeleted(); }
        }
        public bool IncludeLastChanged { get; set; } = false;  // RecordInsertTime when record inserted
        public bool DeleteDataLakeFiles { get; set; } = false;  // Files and records from Data Lake tables are deleted
        public int DeleteDataLakeFilesAfterDays { get; set; } = 0;  // 0=Delete data at once
        public string[] AuditdataExcludes { get; set; } = [];
        public bool Deleted { get; set; } = false;  // Table deleted successfully
        public bool DataTableCreated { get; set; } = false;  // Data table inserted in SQL database
        public bool AuditTableCreated { get; set; } = false;  // Audit table inserte SQL database
        public bool SchemaOk { get; set; } = false;  // Table settings checked
        public DateTime DataRead
        {
            get { return _DataRead; }
            // Drops the fractional second and adds one second, so 10:15:30.750 is stored as
            // 10:15:31. The result has DateTimeKind.Unspecified.
            set { _DataRead = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second).AddSeconds(1); 
             }
        }
        /// <summary>
        /// When both activation flags are off, Data Lake deletion is turned off and its delay goes
        /// back to 0. Assign the activation flags before the delete options, since either setter
        /// can clear them.
        /// </summary>
        private void SetDeleted()
        {
            if (!_ActivateTabledata && !_ActivateAuditdata)
            {
                DeleteDataLakeFiles = false;
                DeleteDataLakeFilesAfterDays = 0;
            };
        }
        public string Name { get; set; } = String.Empty;  // TableName
    }
    public class SecuritySettings
    {
        /// <summary>
        /// These short JSON names are the serialized keys. Renaming them stops existing serialized
        /// settings from binding to these properties.
        /// </summary>
        [JsonPropertyName("iu")]
        public string InforUrl { get; set; } = "";  // Infor base url
        [JsonPropertyName("pu")]
        public string AuthorisationUrl { get; set; } = "";  // Authorisation server
        [JsonPropertyName("ti")]
        public string TenantId { get; set; } = "";  // Tenant id. May not be required with client credentials
        [JsonPropertyName("ot")]
        public string TokenOauth { get; set; } = "";  // Path in authorisation server to token
        [JsonPropertyName("ci")]
        public string ClientIdentity { get; set; } = "";  // API Key
        [JsonPropertyName("cs")]
        public string ClientSecret { get; set; } = "";  // Api Secret
        [JsonPropertyName("saak")]
        public string UserName { get; set; } = "";
        [JsonPropertyName("sask")]
        public string UserPassword { get; set; } = "";
    }
    public class Settings
    {
        public SecuritySettings SettingsInfor { get; set; } = new();   // Infor security settings and Infor base url
        public string DataCatalog { get; set; } = "/IONSERVICES/datacatalog/v1";  //Path from url to Data Catalog API
        public string DataLake { get; set; } = "/DATAFABRIC/datalake/v2";  //Path from url to Data Lake Api
    }
}
