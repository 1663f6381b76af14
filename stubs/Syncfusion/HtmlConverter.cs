// Stand-in for Syncfusion.HtmlConverter : converts HTML to PDF by laying out its headings, text and tables with PDFsharp.
using System;
using System.Net.Http;
using Syncfusion.Drawing;
using Syncfusion.Pdf;

namespace Syncfusion.HtmlConverter
{
    public enum HtmlRenderingEngine
    {
        WebKit,
    }

    public class WebKitConverterSettings
    {
        public Size WebKitViewPort { get; set; } = new Size(1024, 768);

        public string WebKitPath { get; set; }

        public string TempPath { get; set; }
    }

    public class HtmlToPdfConverter
    {
        public HtmlRenderingEngine RenderingEngine { get; set; }

        public WebKitConverterSettings ConverterSettings { get; set; } = new WebKitConverterSettings();

        public PdfDocument Convert(string html, string baseUrl)
        {
            // baseUrl is ignored; Syncfusion resolves relative resources against it.
            return new PdfDocument(HtmlLayout.Render(html ?? string.Empty, ConverterSettings ?? new WebKitConverterSettings()));
        }

        public PdfDocument Convert(string url)
        {
            using var client = new HttpClient();
            string html = client.GetStringAsync(url).GetAwaiter().GetResult();
            return Convert(html, url);
        }
    }
}
