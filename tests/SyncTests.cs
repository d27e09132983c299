/*
 * Runs the sync against the sample Data Lake served by IonStandIn. Configure stores the Data Lake
 * settings and the tables to load, builds the schema and stores the service as not paused. By
 * default the tables are item data with audit data plus a second table with table data only. Run
 * then performs one processing pass. The tests check the created SQL columns, what a pass loads
 * into the current and archive tables, deleting loaded documents, per-table error counts, and the
 * archive API's table list and xlsx export.
 */
using System.Net.Http.Json;
using System.Text.Json;
using jalmevio.Data;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace jalmevio.Tests;

public class SyncTests : IAsyncLifetime
{
    private readonly AppFactory _App = new();
    private IonStandIn _Ion = null!;
    /// <summary>
    /// The state is read after each run to see what the runs recorded.
    /// </summary>
    private IServicesState _State = null!;

    public async Task InitializeAsync()
    {
        _Ion = await IonStandIn.Start(_App.Folder);
        _State = _App.Get<IServicesState>();
    }

    public async Task DisposeAsync()
    {
        await _Ion.DisposeAsync();
        _App.Dispose();
    }

    private async Task Configure(string? password = null, params DataTable[] tables)
    {
        await _App.Get<IDataContext>().SaveSettings(_Ion.Settings(password));
        // The default tables are used when none are given.
        await _App.Get<IDataContext>().SaveDataTables(tables.Length > 0 ? tables : [Items(), new DataTable { Name = "LN_tcmcs003", ActivateTabledata = true }]);
        await _App.Get<IDataLakeService>().ProcessSchema(CancellationToken.None);
        // Stores the service as not paused; each Run reads this stored flag.
        await _App.Get<IDataLakeService>().SetServiceState(false, true);
    }

    private static DataTable Items() => new() { Name = "LN_tcibd001", ActivateTabledata = true, ActivateAuditdata = true };

    /// <summary>
    /// Each pass runs in a new scope, as a background run would.
    /// </summary>
    private Task Run() => _App.Get<IDataLakeService>().StartProcessingAsync(CancellationToken.None);

    [Fact]
    public async Task TheDataLakeListsTheCatalogsTables()
    {
        var tables = await _App.Get<IDataLakeClient>().GetAvailabeSchemas(_Ion.Settings());

        Assert.Equal(["LN_tcibd001", "LN_tcmcs003"], tables.Order());
    }

    [Fact]
    public async Task TheSchemaCreatesTheTablesWithTheDerivedColumns()
    {
        await Configure();

        // Columns come as name|type|notnull|pk; item is the only key, and txta becomes one column
        // for each suffix.
        Assert.Equal(["crdt|datetime|0|0", "dsca|text|0|0", "item|text|1|1", "kitm|integer|0|0", "sern|integer|0|0", "txta_de_DE|text|0|0", "txta_en_US|text|0|0", "wght|real|0|0"],
            _App.Query("select name, lower(type), \"notnull\", pk from pragma_table_info('TD_LN_tcibd001') order by name"));
        // The archive adds the deleted, sequencenumber, timestamp and username columns.
        Assert.Equal(["crdt", "deleted", "dsca", "item", "kitm", "sequencenumber", "sern", "timestamp", "txta_de_DE", "txta_en_US", "username", "wght"],
            _App.Query("select name from pragma_table_info('TD_LN_tcibd001_Archive') order by name"));
        // The archive key is item plus sequencenumber, so every version of an item keeps its own
        // row.
        Assert.Equal(["item", "sequencenumber"], _App.Query("select name from pragma_table_info('TD_LN_tcibd001_Archive') where pk > 0 order by pk"));
        // A table without audit data gets no archive table.
        Assert.Empty(_App.Query("select name from sqlite_master where name = 'TD_LN_tcmcs003_Archive'"));
    }

    [Fact]
    public async Task TheSyncLoadsEveryVersionOnceAndKeepsTheTableCurrent()
    {
        await Configure();
        // An extra document with null fields checks that nulls land as NULL in the current table.
        File.WriteAllText(Path.Combine(_Ion.DataFolder, "lake/LN_tcmcs003/20261104T080000Z.ndjson"), """{"cwar":"WH2","dsca":null,"typw":null,"typw_kw":null,"sequencenumber":3,"deleted":false,"username":"jdoe","timestamp":"2026-11-04T08:58:00Z"}""");

        await Run();

        // The current table keeps only the latest state, and ITEM-002 is missing because its last
        // version is marked deleted.
        Assert.Equal(["ITEM-001|Hex bolt M8 zinc|1|Sechskantschraube, verzinkt"], _App.Query("select item, dsca, kitm, txta_de_DE from TD_LN_tcibd001"));
        // Every version lands in the archive in sequence order, with its deleted flag kept.
        Assert.Equal(["ITEM-001|1|0", "ITEM-002|2|0", "ITEM-001|3|0", "ITEM-002|4|1"], _App.Query("select item, sequencenumber, deleted from TD_LN_tcibd001_Archive order by sequencenumber"));
        Assert.Equal(["SUB|Subcontractor stock|2", "WH1|Main warehouse|1", "WH2||"], _App.Query("select cwar, dsca, typw from TD_LN_tcmcs003 order by cwar"));
        // Four versions were loaded in this pass.
        Assert.Equal(4, _State.SyncInformation["LN_tcibd001"].LastSyncCount);
        Assert.Equal(0, _State.TablesError);
        // DataRead moves forward once the documents are read.
        Assert.True((await _App.Get<IDataContext>().GetDataTables()).Single(t => t.Name == "LN_tcibd001").DataRead > new DateTime(2026, 11, 3, 8, 0, 0));

        await Run();

        // The second pass finds nothing new, so no version is loaded twice and the archive still
        // has four rows.
        Assert.Equal(0, _State.SyncInformation["LN_tcibd001"].LastSyncCount);
        Assert.Equal(4, _App.Query("select item from TD_LN_tcibd001_Archive").Count);
        // Both tables count as OK after a clean pass.
        Assert.Equal(2, _State.TablesOk);
    }

    [Fact]
    public async Task LoadedDocumentsAreDeletedFromTheDataLakeWhenTheTableAsks()
    {
        var items = Items();
        items.DeleteDataLakeFiles = true;
        // Only the item table asks for deletion, so the other table keeps its document.
        await Configure(null, items, new DataTable { Name = "LN_tcmcs003", ActivateTabledata = true });

        await Run();

        Assert.Empty(_Ion.Documents("LN_tcibd001"));
        Assert.Single(_Ion.Documents("LN_tcmcs003"));
        // The rows remain in the archive after their documents are gone.
        Assert.Equal(4, _App.Query("select item from TD_LN_tcibd001_Archive").Count);
    }

    [Fact]
    public async Task DeletingDataLakeFilesRemovesAllOfATablesDocuments()
    {
        await _App.Get<IDataContext>().SaveSettings(_Ion.Settings());

        // This works from the settings alone; no schema or table list is needed.
        await _App.Get<IDataLakeService>().DeleteDataLakeFiles(new DataTable { Name = "LN_tcibd001" });

        Assert.Empty(_Ion.Documents("LN_tcibd001"));
        Assert.Single(_Ion.Documents("LN_tcmcs003"));
    }

    [Fact]
    public async Task ErrorsAreKeptPerTableUntilALoadSucceeds()
    {
        await Configure();
        // A wrong password makes each table's load fail with a 401 from the Data Lake.
        await _App.Get<IDataContext>().SaveSettings(_Ion.Settings("wrong password"));

        await Run();
        await Run();

        var info = _State.SyncInformation["LN_tcibd001"];
        // Two failing passes give an error count of two, and both tables count as errors.
        Assert.Equal(2, info.ErrorCount);
        Assert.Contains("401", info.LastSyncErrorMessage);
        Assert.Equal(2, _State.TablesError);

        await _App.Get<IDataContext>().SaveSettings(_Ion.Settings());
        // One pass with the right password resets the count and the message.
        await Run();

        Assert.Equal(0, _State.SyncInformation["LN_tcibd001"].ErrorCount);
        Assert.Equal("", _State.SyncInformation["LN_tcibd001"].LastSyncErrorMessage);
        Assert.Equal(0, _State.TablesError);
    }

    private async Task<ISheet> Export(object parameter)
    {
        // The export takes a JSON filter and answers with an xlsx workbook, of which only the
        // first sheet is read.
        var response = await _App.CreateClient().PostAsJsonAsync("api/v1/ArchiveData/xlsx", parameter);
        response.EnsureSuccessStatusCode();
        return new XSSFWorkbook(await response.Content.ReadAsStreamAsync()).GetSheetAt(0);
    }

    /// <summary>
    /// Data rows start at 1 after the header, and LastRowNum is the index of the last row. For
    /// example, a header plus three rows gives LastRowNum 3, so rows 1, 2 and 3 are read.
    /// </summary>
    private static List<string> Rows(ISheet sheet, int column) =>
        Enumerable.Range(1, sheet.LastRowNum).Select(r => sheet.GetRow(r).GetCell(column).ToString()!).ToList();

    [Fact]
    public async Task TheArchiveListsTheAuditTablesWithTheirColumns()
    {
        await Configure();

        var tables = await _App.CreateClient().GetFromJsonAsync<JsonElement[]>("api/v1/ArchiveData");

        Assert.Equal("TD_LN_tcibd001_Archive", tables!.Single().GetProperty("tableName").GetString());
        // Column metadata carries enum values keyed by their number, here the text for value 2 of
        // kitm.
        Assert.Contains(tables!.Single().GetProperty("columns").EnumerateArray(), c => c.GetProperty("name").GetString() == "kitm" && c.GetProperty("enumValues").GetProperty("2").GetString() == "tckitm.manufacture");
    }

    [Fact]
    public async Task TheArchiveExportsTheAskedRowsNewestFirst()
    {
        await Configure();
        await Run();

        // Top 3 gives the three highest sequence numbers, newest first.
        var newest = await Export(new { Table = "LN_tcibd001", Top = 3 });
        var header = newest.GetRow(0);
        Assert.Equal(["Timestamp", "User", "Sequence Number"], Enumerable.Range(0, 3).Select(i => header.GetCell(i).StringCellValue));
        // The header cell's comment holds the technical name, table.column.
        Assert.StartsWith("LN_tcibd001_Archive.timestamp", header.GetCell(0).CellComment.String.String);
        Assert.Equal(["4", "3", "2"], Rows(newest, 2));
        Assert.Equal("Item Type", header.GetCell(5).StringCellValue);
        // Enum values are shown as their text, with an empty cell where the row has none.
        Assert.Equal(["", "purchase", "manufacture"], Rows(newest, 5));

        // Keys filter on key columns, and TechnicalHeading puts technical names in the header row.
        var item = await Export(new { Table = "LN_tcibd001", Keys = new { item = "ITEM-001" }, TechnicalHeading = true });
        Assert.Equal("LN_tcibd001_Archive.sequencenumber", item.GetRow(0).GetCell(2).StringCellValue);
        Assert.Equal(["3", "1"], Rows(item, 2));

        // The date range selects versions by their timestamp.
        var dated = await Export(new { Table = "LN_tcibd001", DateFrom = "2026-11-02T07:58:30Z", DateTo = "2026-11-03T07:58:30Z" });
        Assert.Equal(["3", "2"], Rows(dated, 2));

        var unknown = await Export(new { Table = "LN_unknown" });
        // An unknown table gives a sheet with no rows rather than an error.
        Assert.Null(unknown.GetRow(0));
    }
}
