/*
 * Data shape for a paged list of documents: two integer counters and an array of document records
 * that defaults to empty rather than null.
 */
using System;

namespace jalmevio.Data;

public class DataLakeDataObjectList
{
	public int start { get; set; }
	public int numFound { get; set; }
	public DataLakeDataObject[] fields { get; set; } = [];

	public class DataLakeDataObject
	{
		public DateTime dl_document_date { get; set; }
		public bool dl_corrupt { get; set; }
		public string dl_id { get; set; } = string.Empty;
		public string dl_document_name { get; set; } = string.Empty;
	}
}
