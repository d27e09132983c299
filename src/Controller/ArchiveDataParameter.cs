/*
 * Carries the request values for archive data: the table name, a row limit that defaults to 1000,
 * optional key values kept as raw JSON elements, a date range and a heading flag.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Security.Cryptography;
using jalmevio.Data;

namespace jalmevio.Controller
{
    public class ArchiveDataParameter
    {
        public string Table { get; set; } = string.Empty;
        public int Top { get; set; } = 1000;
        public Dictionary<string, JsonElement>? Keys { get; set; } = null;

        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }

        public bool TechnicalHeading { get; set; }
    }
}
