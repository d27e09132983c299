/*
 * Reads from a remote data lake over HTTP. It authenticates with an OAuth password grant and
 * caches the bearer token, lists and loads catalog schemas, pages table documents in date order,
 * and deletes documents by filter. Init must run first, as GetAvailabeSchemas does, because the
 * request methods build their URLs from the settings and throw when settings are missing. Each
 * request gets its URL from GetUrl and its token from GetToken, which re-authenticates only when
 * the cached token is no longer valid. LoadData advances a table's DataRead marker one document at
 * a time, and DeleteData records which tables were cleaned on the current UTC day.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using jalmevio.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace jalmevio.BusinessLayer
{
    /// <summary>
    /// CLient to read data from the data lake.
    /// </summary>
    public class DataLakeClient : IDataLakeClient
    {
        private readonly ILogger<DataLakeClient> _Logger;
        private Settings? _Settings = null;
        private HttpClient? _HttpClient = null;
        /// <summary>
        /// Cached token reused by GetToken while it is a bearer token and not expired; otherwise
        /// GetToken requests a new one and stores it here.
        /// </summary>
        private Token _Token = null;
        /// <summary>
        /// Checked at the start of each request method, which returns an empty result instead of
        /// calling the service once cancellation is requested; its token is also passed to every
        /// HTTP call.
        /// </summary>
        private CancellationTokenSource? _CancellationTokenSource = null;
        /// <summary>
        /// Maps a UTC date to the names of tables deleted on that day; DeleteData clears it when
        /// the day changes, so it holds at most the current date.
        /// </summary>
        private Dictionary<DateTime, List<string>> _Deletions = new Dictionary<DateTime, List<string>>();

        public DataLakeClient(ILogger<DataLakeClient> logger, HttpClient httpClient)
        {
            _Logger = logger;
            _CancellationTokenSource = new CancellationTokenSource();
            _HttpClient = httpClient;
        }

        /// <summary>
        /// Init the client with the settings.
        /// </summary>
        /// <param name="settings"></param>
        public void Init(Settings settings)
        {
            _Settings = settings;
            _Token = new Token();
            // A new cancellation source is created, so a cancellation requested before Init no
            // longer stops the request methods.
            _CancellationTokenSource = new CancellationTokenSource();
        }

        public async Task<string[]> GetAvailabeSchemas(Settings settings)
        {
            Init(settings);

            // GetToken throws when the request fails, so this check catches a response without an
            // access_token, which GetToken returns as an empty string.
            string token = await GetToken();
            if (token == string.Empty)
                throw new Exception("Authentication failed!");

            return await ListSchemas();
        }

        /// <summary>
        /// Joins InforUrl, TenantId, path and request with single slashes: InforUrl "U", TenantId
        /// "T", path "/dc" and request "x" give "U/T/dc/x", and an empty or null path gives
        /// "U/T/x".
        /// </summary>
        private string GetUrl(string path, string request)
        {
            string result = $"{_Settings?.SettingsInfor?.InforUrl}/{_Settings?.SettingsInfor?.TenantId}/";

            if (path?.Length > 0 && path[0] == '/')
                path = path.Substring(1);

            result += path;

            // Adds the separator only when path did not already end with one, so "U/T/dc/" is left
            // unchanged.
            if (result[result.Length - 1] != '/')
                result += '/';

            result += request;

            return result;
        }

        /// <summary>
        /// Get the token.
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetToken()
        {
            // A valid cached token is returned without a network call, so most requests do not
            // authenticate again.
            if (_Token != null && _Token.IsBearer && !_Token.IsExpired)
                return _Token?.access_token ?? "";

            string result = "";
            try
            {
                if (_HttpClient == null)
                    throw new Exception("HttpClient is null");

                Dictionary<string, string> contentdic = new Dictionary<string, string>();

                contentdic.Add("grant_type", "password");
                contentdic.Add("client_id", _Settings?.SettingsInfor.ClientIdentity ?? "");
                contentdic.Add("client_secret", _Settings?.SettingsInfor.ClientSecret ?? "");
                contentdic.Add("username", _Settings?.SettingsInfor.UserName ?? "");
                contentdic.Add("password", _Settings?.SettingsInfor.UserPassword ?? "");


                FormUrlEncodedContent content = new FormUrlEncodedContent(contentdic);

                // The token endpoint is AuthorisationUrl and TokenOauth joined with no separator,
                // so any slash between them has to be part of one of the settings.
                HttpResponseMessage response = await _HttpClient.PostAsync(_Settings?.SettingsInfor.AuthorisationUrl + _Settings?.SettingsInfor.TokenOauth, content, _CancellationTokenSource.Token);
                response.EnsureSuccessStatusCode();
                result = await response.Content.ReadAsStringAsync();

                // The response body replaces the cached token; a body that does not deserialize to
                // a bearer token throws on the next line and reaches the catch below.
                _Token = JsonSerializer.Deserialize<Token>(result);
                if (!(_Token?.IsBearer ?? false))
                    throw new Exception("Invalid Token!");

                return _Token.access_token ?? "";
            }
            catch (Exception e)
            {
                // Failures are logged and then rethrown unchanged, so callers still receive the
                // original exception.
                _Logger.LogError(e, "Error getting token");
                throw;
            }
        }


        /// <summary>
        /// Check if there are changes since the given date.
        /// </summary>
        /// <param name="since"></param>
        /// <returns></returns>
        public async Task<bool> HasChanges(DateTime since)
        {
            if (_CancellationTokenSource.IsCancellationRequested)
                return false;

            if (_HttpClient == null || _Settings == null)
                throw new Exception("HttpClient or Settings is null");

            // Asks for events after since; the format writes the value as given and appends Z as
            // text, without converting it to UTC.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, GetUrl(_Settings.DataCatalog, $"object/events?since={since:yyyy-MM-ddTHH:mm:ss.fffZ}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken());
            HttpResponseMessage response = await _HttpClient.SendAsync(request, _CancellationTokenSource.Token);
            response.EnsureSuccessStatusCode();
            // Non-success statuses have already thrown; 204 No Content means there are no events,
            // and any other success status counts as changes.
            return response.StatusCode != System.Net.HttpStatusCode.NoContent;
        }

        /// <summary>
        /// Get the list of available schemas.
        /// </summary>
        /// <returns></returns>
        private async Task<string[]> ListSchemas()
        {
            if (_CancellationTokenSource.IsCancellationRequested)
                return [];
            if (_HttpClient == null || _Settings == null)
                throw new Exception("HttpClient or Settings is null");

            // Queries the catalog for JSON objects, passing LN_ as the name filter; the request
            // and the response are disposed once the names are read.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, GetUrl(_Settings.DataCatalog, "object/list?type=JSON&name=LN_")))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken());
                using (HttpResponseMessage response = await _HttpClient.SendAsync(request, _CancellationTokenSource.Token))
                {
                    response.EnsureSuccessStatusCode();
                    datacatalogList? result = await response.Content.ReadFromJsonAsync<datacatalogList>(_CancellationTokenSource.Token);

                    if (result == null || result.objects == null)
                        return [];

                    // Objects without a name contribute an empty string, so the array has one
                    // entry per catalog object.
                    return result?.objects?.Select(c => c.name ?? "").ToArray() ?? [];
                }
            }
        }

        /// <summary>
        /// Fetches the catalog definition of one object by name; returns null when the client is
        /// cancelled or the response body is JSON null.
        /// </summary>
        public async Task<datacatalogObject?> LoadSchema(string tablename)
        {
            if (_CancellationTokenSource.IsCancellationRequested)
                return null;
            if (_HttpClient == null || _Settings == null)
                throw new Exception("HttpClient or Settings is null");

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, GetUrl(_Settings.DataCatalog, $"object/{tablename}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken());
            HttpResponseMessage response = await _HttpClient.SendAsync(request, _CancellationTokenSource.Token);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<datacatalogObject>(_CancellationTokenSource.Token);
        }

        /// <summary>
        /// Load data of the table from the last read date on.
        /// </summary>
        /// <param name="table">Table to to load</param>
        /// <param name="lineaction">Function which is called for each line</param>
        /// <returns></returns>
        public async Task<string[]> LoadData(DataTable table, Func<string, Task> lineaction, Func<DataTable, Task> save, CancellationToken token)
        {
            if (_CancellationTokenSource.IsCancellationRequested)
                return [];
            if (_HttpClient == null || _Settings == null)
                throw new Exception("HttpClient or Settings is null");

            // Selects documents of this table dated strictly after DataRead, so the last document
            // already processed is not fetched again.
            string definition = $"(dl_document_name eq '{table.Name}')  and (dl_document_date gt '{table.DataRead:yyyy-MM-ddTHH:mm:ss.fffZ}')";

            _Logger.LogInformation("LoadData " + definition);

            definition = Uri.EscapeDataString(definition); // Escape the string to be used in URL

            // Fetches at most 100 matching documents per call, oldest first; the rest are left for
            // the next call, which starts after the updated DataRead.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, GetUrl(_Settings.DataLake, $"dataobjects?records=100&sort=dl_document_date&filter={definition}"));

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken());
            HttpResponseMessage response = await _HttpClient.SendAsync(request, _CancellationTokenSource.Token);
            response.EnsureSuccessStatusCode();

            DataLakeDataObjectList? list = await response.Content.ReadFromJsonAsync<DataLakeDataObjectList>(_CancellationTokenSource.Token);
            if (list == null || list.fields == null)
                return [];

            _Logger.LogInformation($"Found {list.fields.Length} documents");

            foreach (DataLakeDataObjectList.DataLakeDataObject document in list.fields)
            {
                // Cancelling through the caller's token returns an empty array and leaves DataRead
                // at the last fully processed document, so an interrupted document is read again
                // on the next call.
                if (token.IsCancellationRequested)
                    return [];

                // Documents flagged corrupt are skipped without being read and do not move
                // DataRead, but their ids still appear in the returned array.
                if (!document.dl_corrupt)
                {
                    // A document dated more than ten years back or later than the current time
                    // stops the whole load with an exception before its content is read.
                    if (document.dl_document_date < DateTime.Now.AddYears(-10) || document.dl_document_date > DateTime.UtcNow)
                        throw new Exception("Invalid document date");


                    HttpRequestMessage documentRequest = new HttpRequestMessage(HttpMethod.Get, GetUrl(_Settings.DataLake, $"dataobjects/{document.dl_id}"));
                    documentRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken());
                    documentRequest.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("defalte"));

                    HttpResponseMessage responseObject = await _HttpClient.SendAsync(documentRequest, _CancellationTokenSource.Token);
                    responseObject.EnsureSuccessStatusCode();

                    // Reads the content as UTF-8 text one line at a time, awaiting lineaction for
                    // each line before reading the next.
                    using (Stream responseStream = await responseObject.Content.ReadAsStreamAsync(_CancellationTokenSource.Token))
                    {
                        using (StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            string? row;
                            while ((row = await streamReader.ReadLineAsync()) != null)
                            {
                                if (token.IsCancellationRequested)
                                    return [];

                                _Logger.LogDebug(row);
                                await lineaction(row);
                            }
                        }
                    }


                    // DataRead advances only after every line of the document has been handled,
                    // and save persists it before the next document starts; if lineaction throws,
                    // the marker stays and the document is retried later.
                    table.DataRead = document.dl_document_date;
                    await save(table);

                    _Logger.LogInformation($"LoadDataFinished {JsonSerializer.Serialize(document)} {table.DataRead}");

                }
            }
            // Returns the ids of every document in the fetched page, including skipped corrupt
            // ones; missing ids become empty strings.
            return list?.fields?.Select(c => c.dl_id ?? "").ToArray() ?? [];
        }

        /// <summary>
        /// Deletes documents in one of three ways: with DeleteDataLakeFilesAfterDays at 0, the
        /// single document id, or every document of the table when force is set; otherwise every
        /// document dated before the age cutoff.
        /// </summary>
        public async Task DeleteData(DataTable table, string id, bool force = false)
        {
            if (_CancellationTokenSource.IsCancellationRequested)
                return;
            if (_HttpClient == null || _Settings == null)
                throw new Exception("HttpClient or Settings is null");

            string definition;
            // Unless forced, age-based cleanup runs at most once per table per UTC day; a second
            // call on the same day returns without sending a request.
            if (!force && table.DeleteDataLakeFilesAfterDays > 0)
            {
                if (_Deletions.ContainsKey(DateTime.UtcNow.Date) && _Deletions[DateTime.UtcNow.Date].Contains(table.Name))
                {
                    return;
                }
            }
            if (table.DeleteDataLakeFilesAfterDays == 0)
            {
                // When force is set the id is ignored and the filter matches every document of the
                // table.
                definition = !force ? $"(dl_document_name eq '{table.Name}') and (dl_id eq '{id}')" : "(dl_document_name eq '" + table.Name + "')";
            }
            else
            {
                // The cutoff is today's UTC midnight minus the configured days; with 7, documents
                // dated before midnight seven days ago are removed.
                definition = $"(dl_document_name eq '{table.Name}') and (dl_document_date lt '{DateTime.UtcNow.Date.AddDays(-table.DeleteDataLakeFilesAfterDays):yyyy-MM-ddTHH:mm:ss.fffZ}')";
            }
            definition = Uri.EscapeDataString(definition); // Escape the string to be used in URL

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, GetUrl(_Settings.DataLake, $"dataobjects/filter?filter={definition}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetToken());


            HttpResponseMessage response = await _HttpClient.SendAsync(request, _CancellationTokenSource.Token);
            // A failed delete throws here, so a table is recorded only after the service accepted
            // the deletion.
            response.EnsureSuccessStatusCode();
            // The first deletion of a new UTC day clears the entries of earlier days before
            // recording this table.
            if (!_Deletions.ContainsKey(DateTime.UtcNow.Date))
            {
                _Deletions.Clear();
                _Deletions[DateTime.UtcNow.Date] = new List<string>() { table.Name };
            }
            else
            {
                _Deletions[DateTime.UtcNow.Date].Add(table.Name);

            }
        }
    }
}
