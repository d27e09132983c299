/*
 * Turns audit-enabled tables into JSON metadata and exports one table's rows to an Excel workbook
 * built with NPOI. Get asks the data context for every data table, keeps those with
 * ActivateAuditdata set, and returns their table entities. Post first loads the table's metadata,
 * then reads rows through ReadData with the same request parameter. It writes a bold, frozen
 * header row with per-column comments, then one sheet row per result row, translating enum codes
 * to trimmed names when display headings are requested. The finished workbook is returned as an
 * .xlsx file download.
 */
using jalmevio.Data;
using Microsoft.AspNetCore.Mvc;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace jalmevio.Controller
{
    [Route("api/v1/[controller]")]
    [ApiController]
    public class ArchiveDataController : ControllerBase
    {
        /// <summary>
        /// Data access supplied through the constructor; both actions get their metadata and rows
        /// only through it.
        /// </summary>
        private IDataContext _DataContext;

        public ArchiveDataController(IDataContext dataContext)
        {
            _DataContext = dataContext;
        }
        [HttpGet]
        public async Task<IEnumerable<TableEntity>> Get()
        {
            var tables = new List<TableEntity>();
            // Filtering happens after all tables are loaded, so a table whose entity lookup
            // returns null is left out of the result rather than added as an empty entry.
            foreach (DataTable table in (await _DataContext.GetDataTables()).Where(c => c.ActivateAuditdata))
            {
                TableEntity tableEntity = await _DataContext.GetTableEntity(table.Name, true);
                if (tableEntity != null)
                    tables.Add(tableEntity);
            }
            return tables;
        }

        [HttpPost("xlsx")]
        public async Task<IActionResult> Post([FromBody] ArchiveDataParameter parameter)
        {
            string table = parameter.Table;
            // get meta data
            TableEntity tbe = await _DataContext.GetTableEntity(table, true);

            // determine sheet name
            string sheetName = tbe?.TableName ?? table;
            // Drops everything up to and including the first underscore, but only if it is not the
            // first character: "app_orders" becomes "orders", while "_orders" is kept as it is.
            // The result is the prefix of the technical column headings.
            if (sheetName.IndexOf('_') > 0)
                sheetName = sheetName.Substring(sheetName.IndexOf('_') + 1);

            // prepare excel
            XSSFWorkbook workbook = new XSSFWorkbook();
            // Only one worksheet is created; when there is no metadata or no data, the download
            // holds this empty sheet.
            ISheet sheet = workbook.CreateSheet("ExportedData");
            ICellStyle dateCellStyle = workbook.CreateCellStyle();
            // Built-in number format index, given only to DateTime cells so they display as dates
            // rather than serial numbers.
            dateCellStyle.DataFormat = 22;
            // Freezes the first row so the header stays visible while scrolling.
            sheet.CreateFreezePane(0, 1);
            IFont boldFont = workbook.CreateFont();
            boldFont.IsBold = true;
            ICellStyle headerStyle = workbook.CreateCellStyle();
            headerStyle.SetFont(boldFont);

            // select data
            List<Dictionary<string, object>> data = await _DataContext.ReadData(table, parameter);

            // export to excel
            Dictionary<int, string> cpEnum = new Dictionary<int, string>(); // store common prefix for enums
            if (tbe != null && data != null && data.Count > 0)
            {
                IRow headerRow = sheet.CreateRow(0);
                // OrderBy is stable, so the three named columns come first and the rest keep their
                // dictionary order. Keys [a, sequencenumber, username, timestamp] become
                // [timestamp, username, sequencenumber, a]. The first row's keys define the
                // columns for every row.
                List<string> columnNames = data[0].Keys.OrderBy(c => c == "timestamp" ? 0 : 1).ThenBy(c => c == "username" ? 0 : 1).ThenBy(c => c == "sequencenumber" ? 0 : 1).ToList(); // move some columns to the front
                // Parallel to columnNames by index; an entry is null when the metadata has no
                // column of that name.
                List<TableEntity.Column> columns = new List<TableEntity.Column>();
                for (int i = 0; i < columnNames.Count; i++)
                {
                    TableEntity.Column col = tbe.ColumnsIncluded.FirstOrDefault(c => c.Name == columnNames[i]); // search for metadata for the column
                    columns.Add(col);
                    // create header row
                    ICell cell = headerRow.CreateCell(i);
                    var technicalName = sheetName + "." + columnNames[i];
                    var displayName = col?.Description ?? columnNames[i];
                    // The heading shown in the cell and the text in its comment swap roles
                    // depending on TechnicalHeading, so both names stay visible.
                    var main = parameter.TechnicalHeading ? technicalName : displayName;
                    var comment = parameter.TechnicalHeading ? displayName : technicalName;
                    cell.SetCellValue(main);
                    cell.CellStyle = headerStyle;
                    var drawing = sheet.CreateDrawingPatriarch();
                    var anchor = workbook.GetCreationHelper().CreateClientAnchor();
                    anchor.Col1 = i;
                    // The comment box spans five columns and five rows starting at the header
                    // cell.
                    anchor.Col2 = i + 5;
                    anchor.Row1 = 0;
                    anchor.Row2 = 5;
                    var cellComment = drawing.CreateCellComment(anchor);
                    // The comment lists the other heading name followed by one "key = value" line
                    // per enum entry; a column without metadata gets just the name.
                    cellComment.String = workbook.GetCreationHelper().CreateRichTextString(comment + "\n" + string.Join("\n", (col?.EnumValues.Select(e => $"{e.Key} = {e.Value}")) ?? Array.Empty<string>()));
                }
                // create data rows
                for (int j = 0; j < data.Count; j++) // for each row in result
                {
                    IRow dataRow = sheet.CreateRow(j + 1);
                    Dictionary<string, object> currentRow = data[j];
                    for (int i = 0; i < columnNames.Count; i++) // for each column
                    {
                        object val = currentRow[columnNames[i]]; // store value
                        // A null value leaves no cell at all, while DBNull below creates an empty
                        // cell.
                        if (val != null)
                        {
                            // translate enums
                            if (!parameter.TechnicalHeading && (val is long longValue ? (int)longValue : val) is int intValue && (columns[i]?.EnumValues.ContainsKey(intValue) ?? false))
                            {
                                val = columns[i].EnumValues[intValue];
                                // rebuild cp enum
                                if (!cpEnum.ContainsKey(i))
                                {
                                    string eprefix = ((string)val).Substring(0, ((string)val).LastIndexOf('.') + 1);
                                    // Shortens the prefix one dotted segment at a time until every
                                    // enum name of the column starts with it. With names
                                    // "A.X.Open" and "A.Y.Closed" and first value "A.X.Open", the
                                    // start is "A.X.", which fails, so it becomes "A." and the
                                    // cell shows "X.Open". A name without a dot gives an empty
                                    // prefix and is kept whole.
                                    while (!string.IsNullOrWhiteSpace(eprefix) && !columns[i].EnumValues.Values.All(ev => ev.StartsWith(eprefix)))
                                        eprefix = eprefix.Substring(0, eprefix.LastIndexOf(".", eprefix.Length - 2) + 1);
                                    cpEnum.Add(i, eprefix);
                                }
                                // use cp enum
                                val = ((string)val).Substring(cpEnum[i].Length);
                            }

                            // convert data to cell
                            switch (val.GetType().Name)
                            {
                                case "DBNull":
                                    dataRow.CreateCell(i);
                                    break;
                                case "DateTime":
                                    dataRow.CreateCell(i).SetCellValue((DateTime)val);
                                    dataRow.GetCell(i).CellStyle = dateCellStyle;
                                    break;
                                case "String":
                                    dataRow.CreateCell(i).SetCellValue((string)val);
                                    break;
                                case "Int32":
                                    dataRow.CreateCell(i).SetCellValue((int)val);
                                    break;
                                case "Int64":
                                    dataRow.CreateCell(i).SetCellValue((long)val);
                                    break;
                                case "Double":
                                    dataRow.CreateCell(i).SetCellValue((double)val);
                                    break;
                                case "Boolean":
                                    dataRow.CreateCell(i).SetCellValue((bool)val);
                                    break;
                                default:
                                    throw new NotSupportedException("Unsupported type: " + val.GetType().Name);
                            }
                        }
                    }
                }
                // resize columns
                sheet.SetAutoFilter(new CellRangeAddress(0, data.Count, 0, columnNames.Count - 1));
                // AutoFilter covers the header and all data rows; widths are auto-sized and then
                // capped at 8000 in NPOI's 1/256-character units.
                for (int i = 0; i < columnNames.Count; i++)
                {
                    sheet.AutoSizeColumn(i);
                    if (sheet.GetColumnWidth(i) > 8000)
                    {
                        sheet.SetColumnWidth(i, 8000);
                    }
                }
            }

            using (MemoryStream ms = new MemoryStream())
            {
                workbook.Write(ms, false);
                // The bytes are copied out before the stream is disposed; the download name is the
                // requested table name.
                return File(ms.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"{table}.xlsx");
            }
        }
    }
}
