using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// Carries file bytes and tabular Headers and Rows. Both lists start null.
    /// </summary>
    public class ExportDTO
    {
        public byte[] FileData { get; set; }
        public string FileType { get; set; }
        public string FileName { get; set; }
        public string Data { get; set; }
        public string Message { get; set; }
        public bool Successful { get; set; }
        public List<string> Headers { get; set; }
        public List<ExportRowDTO> Rows { get; set; }
    }
}
