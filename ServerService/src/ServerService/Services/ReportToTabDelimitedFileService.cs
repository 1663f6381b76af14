/*
 * Writes a report as tab-separated UTF-8 text into a memory stream, one header line and then one
 * line per row. The stream is returned rewound to the start for the caller to read and dispose.
 */
using System.IO;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ServerService.Reporting;

namespace ServerService.Services
{
    [Register(typeof(IReportExporter))]
    public sealed class ReportToTabDelimitedFileService : IReportExporter
    {
        public MemoryStream Export(ExportDTO export)
        {
            var stream = new MemoryStream();
            // The encoding writes no byte order mark and throws on invalid characters; leaveOpen
            // true lets disposing the writer flush without closing the stream.
            using (var w = new StreamWriter(stream, new UTF8Encoding(false, true), 1024, true))
            {
                w.WriteLine(string.Join("\t", export.Headers));
                foreach (var r in export.Rows)
                {
                    w.WriteLine(string.Join("\t", r.Columns));
                }
            }
            stream.Position = 0;
            return stream;
        }
    }
}
