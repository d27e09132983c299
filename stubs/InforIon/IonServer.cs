// Stand-in for Infor's ION API, which can't be had here: the OAuth token server, the Data Catalog and the Data Lake,
// as DataLakeClient calls them, served over a data folder:
//   *.ionapi                  the credentials (ci, cs, saak, sask) and the URLs (iu, pu + ot, tenant ti), as uploaded on the Settings page
//   catalog/<name>.json       Data Catalog objects
//   lake/<name>/<yyyyMMddTHHmmssZ>.ndjson
//                             Data Lake documents, one JSON record per line; the folder is the document name,
//                             the file name its date, and both together its dl_id
// Deleting documents deletes their files: start it on a copy of the data.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace InforIon;

public static class IonServer
{
    private record Document(string Id, string Name, DateTime Date, string File);

    public static void Main(string[] args) => Create(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5100").Run();

    public static WebApplication Create(string dataFolder, string url)
    {
        var ionapi = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(Directory.GetFiles(dataFolder, "*.ionapi").Single()))!;
        string Ion(string key) => ionapi[key].GetString() ?? "";
        string tokenPath = new Uri(Ion("pu") + Ion("ot")).AbsolutePath;
        string catalog = $"{new Uri(Ion("iu")).AbsolutePath.TrimEnd('/')}/{Ion("ti")}/IONSERVICES/datacatalog/v1";
        string lake = $"{new Uri(Ion("iu")).AbsolutePath.TrimEnd('/')}/{Ion("ti")}/DATAFABRIC/datalake/v2";
        var tokens = new ConcurrentDictionary<string, DateTime>();

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            if (context.Request.Path != tokenPath &&
                !(authorization.StartsWith("Bearer ") && tokens.TryGetValue(authorization[7..], out var expires) && expires > DateTime.UtcNow))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapPost(tokenPath, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "password" || form["client_id"] != Ion("ci") || form["client_secret"] != Ion("cs") ||
                form["username"] != Ion("saak") || form["password"] != Ion("sask"))
                return Results.Unauthorized();
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.UtcNow.AddHours(1);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        IEnumerable<JsonObject> CatalogObjects() => Directory.GetFiles(Path.Combine(dataFolder, "catalog"), "*.json")
            .Select(file => JsonNode.Parse(File.ReadAllText(file))!.AsObject());
        IResult List(IEnumerable<JsonObject> objects) =>
            Results.Json(new { objects = objects.Select(o => new { name = (string?)o["name"], type = (string?)o["type"] }), count = objects.Count() });

        app.MapGet(catalog + "/object/list", (string? name) =>
            List(CatalogObjects().Where(o => ((string?)o["name"] ?? "").StartsWith(name ?? "")).ToList()));

        app.MapGet(catalog + "/object/events", (string since) =>
        {
            var sinceMs = new DateTimeOffset(ParseDate(since)).ToUnixTimeMilliseconds();
            var changed = CatalogObjects().Where(o => (long?)o["lastUdpatedOn"] > sinceMs).ToList();
            return changed.Count == 0 ? Results.NoContent() : List(changed);
        });

        app.MapGet(catalog + "/object/{name}", (string name) =>
            CatalogObjects().FirstOrDefault(o => (string?)o["name"] == name) is { } found ? Results.Json(found) : Results.NotFound());

        IEnumerable<Document> Documents(string filter)
        {
            var terms = Regex.Matches(filter, @"\((\w+) (eq|gt|lt) '([^']*)'\)");
            if (terms.Count == 0)
                throw new BadHttpRequestException($"Invalid filter: {filter}");
            return Directory.GetFiles(Path.Combine(dataFolder, "lake"), "*.ndjson", SearchOption.AllDirectories)
                .Select(file => (file, name: Path.GetFileName(Path.GetDirectoryName(file))!, stamp: Path.GetFileNameWithoutExtension(file)))
                .Select(d => new Document($"{d.name}-{d.stamp}", d.name, ParseDate(d.stamp, "yyyyMMdd'T'HHmmss'Z'"), d.file))
                .Where(d => terms.All(term =>
                {
                    var value = term.Groups[3].Value;
                    int compared = term.Groups[1].Value switch
                    {
                        "dl_document_name" => string.CompareOrdinal(d.Name, value),
                        "dl_id" => string.CompareOrdinal(d.Id, value),
                        "dl_document_date" => d.Date.CompareTo(ParseDate(value)),
                        var field => throw new BadHttpRequestException($"Unknown field: {field}"),
                    };
                    return term.Groups[2].Value switch { "eq" => compared == 0, "gt" => compared > 0, _ => compared < 0 };
                }))
                .OrderBy(d => d.Date);
        }

        app.MapGet(lake + "/dataobjects", (int? records, string filter) =>
        {
            var found = Documents(filter).ToList();
            return Results.Json(new
            {
                start = 0,
                numFound = found.Count,
                fields = found.Take(records ?? 100).Select(d => new { dl_id = d.Id, dl_document_name = d.Name, dl_document_date = d.Date, dl_corrupt = false }),
            });
        });

        app.MapGet(lake + "/dataobjects/{id}", (string id) =>
            Documents($"(dl_id eq '{id.Replace("'", "")}')").FirstOrDefault() is { } document
                ? Results.Text(File.ReadAllText(document.File), "application/x-ndjson")
                : Results.NotFound());

        app.MapDelete(lake + "/dataobjects/filter", (string filter) =>
        {
            var deleted = Documents(filter).ToList();
            deleted.ForEach(d => File.Delete(d.File));
            return Results.Json(new { deleted = deleted.Count });
        });

        return app;
    }

    private static DateTime ParseDate(string value, string? format = null) => format == null
        ? DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
        : DateTime.ParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
