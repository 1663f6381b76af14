using System.IO;
using ServerService.Reporting;

namespace ServerService
{
    /// <summary>
    /// Page settings of an HTML to PDF conversion.
    /// </summary>
    public class HtmlToPdfConverterSettings
    {
        public int ViewportWidth { get; set; } = 1024;

        public int ViewportHeight { get; set; } = 768;
    }

    /// <summary>
    /// Writes an export (header and rows) to a file stream.
    /// </summary>
    public interface IReportExporter
    {
        MemoryStream Export(ExportDTO export);
    }

    /// <summary>
    /// Converts rendered report HTML to a PDF document.
    /// </summary>
    public interface IHtmlToPdfConverterService
    {
        MemoryStream ConvertToPdfFromHtmlString(string html);

        MemoryStream ConvertToPdfFromHtmlString(string html, HtmlToPdfConverterSettings converterSettings);

        MemoryStream ConvertToPdfFromUrl(string url);

        MemoryStream ConvertToPdfFromUrl(string url, HtmlToPdfConverterSettings converterSettings);
    }
}

namespace ServerService
{
    /// <summary>
    /// Marker type of the shared string resources (Resources/SharedResource.resx).
    /// </summary>
    public class SharedResource
    {
    }
}

namespace ServerService
{
    /// <summary>
    /// A report period.
    /// </summary>
    public class ReportFilterDTO
    {
        public DateTime DateFrom { get; set; }

        public DateTime DateTo { get; set; }
    }
}
