using System.Collections.Generic;
using System.Linq;
using ServerService.Reporting;

namespace ReportEngine.Converters
{
    /// <summary>
    /// Turns report records into an export of the selected fields.
    /// </summary>
    public static class ReportConverters
    {
        /// <summary>
        /// One header per selected field (its display name) and one row per record, with the
        /// values of the record's properties named by the fields, in the fields' order.
        /// </summary>
        public static ExportDTO ConvertToExport<T>(IEnumerable<T> data, IEnumerable<ExportFieldDTO> fields)
        {
            var selected = fields.ToList();
            var properties = selected.Select(f => typeof(T).GetProperty(f.FieldName)).ToList();
            var export = new ExportDTO
            {
                Headers = selected.Select(f => f.DisplayName).ToList(),
                Rows = new List<ExportRowDTO>(),
            };
            foreach (var record in data)
            {
                export.Rows.Add(new ExportRowDTO
                {
                    Columns = properties.Select(p => p?.GetValue(record)?.ToString() ?? string.Empty).ToList(),
                });
            }
            return export;
        }
    }
}
