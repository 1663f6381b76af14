using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// Describes one export field. Min and Max are int bounds, and LookupValues starts null.
    /// </summary>
    public class ExportFieldDTO
    {
        public string FieldName { get; set; }
        public string DisplayName { get; set; }
        public int Id { get; set; }
        public ExportFieldTypes FieldType { get; set; }
        public bool Selectable { get; set; }
        public bool Filterable { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public List<ListItemDTO> LookupValues { get; set; }
    }
}
