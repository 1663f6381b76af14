/*
 * Renders an HTML string, or the page at a URL, into a PDF with the Syncfusion WebKit engine and
 * returns it as a MemoryStream that the caller owns. Each overload without settings passes default
 * HtmlToPdfConverterSettings to the other overload. Those two translate the settings into WebKit
 * settings and point the converter at this platform's Qt binaries folder and a shared temp folder.
 * They then convert, save into memory and close the PDF document. The HTML path takes its viewport
 * from the settings and inlines resources first, while the URL path always uses a 1024 by 768
 * viewport.
 */
using ReportEngine.Converters;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Drawing;
using Syncfusion.HtmlConverter;
using Syncfusion.Pdf;
using System.Runtime.InteropServices;

namespace ServerService.Services
{
    [Register(typeof(IHtmlToPdfConverterService))]
    public sealed class HtmlToPdfWebKitService : IHtmlToPdfConverterService
    {
        /// <summary>
        /// A relative folder name chosen per OS, so the matching Qt binaries must sit under that
        /// name.
        /// </summary>
        private readonly string WEB_KIT_BINARIES_PATH = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "QtBinariesWindows" : "QtBinariesLinux";
        public HtmlToPdfWebKitService()
        {
        }

        public MemoryStream ConvertToPdfFromHtmlString(string html)
        {
            HtmlToPdfConverterSettings htmlToPdfConverterSettings = new HtmlToPdfConverterSettings();

            return ConvertToPdfFromHtmlString(html, htmlToPdfConverterSettings);
        }

        public MemoryStream ConvertToPdfFromHtmlString(string html, HtmlToPdfConverterSettings converterSettings)
        {
            WebKitConverterSettings settings = HtmlToPdfConverters.ConvertSettingsToWebKitSettings(converterSettings);
            // The viewport size comes from ViewportWidth and ViewportHeight in the caller's
            // settings.
            settings.WebKitViewPort = new Size(converterSettings.ViewportWidth, converterSettings.ViewportHeight);            

            settings.WebKitPath = WEB_KIT_BINARIES_PATH;

            string programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // A Temp folder under the common application data folder, created on first use and
            // reused by every conversion.
            var tempFolder = Path.Combine(programDataFolder, "Temp");
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            settings.TempPath = tempFolder;

            HtmlToPdfConverter htmlConverter = new HtmlToPdfConverter();
            htmlConverter.RenderingEngine = HtmlRenderingEngine.WebKit;
            htmlConverter.ConverterSettings = settings;

            // Resources referenced by the HTML are embedded before conversion, and the empty
            // second argument is the base URL given to Convert.
            string htmlWithInnerResource = ReportEngine.Converters.HtmlToPdfConverters.EmbedResources(html);
            PdfDocument doc = htmlConverter.Convert(htmlWithInnerResource, "");

            MemoryStream mem = new MemoryStream();
            doc.Save(mem);
            doc.Close();

            return mem;
        }

        public MemoryStream ConvertToPdfFromUrl(string url)
        {
            HtmlToPdfConverterSettings htmlToPdfConverterSettings = new HtmlToPdfConverterSettings();

            return ConvertToPdfFromUrl(url, htmlToPdfConverterSettings);
        }

        public MemoryStream ConvertToPdfFromUrl(string url, HtmlToPdfConverterSettings converterSettings)
        {
            WebKitConverterSettings settings = HtmlToPdfConverters.ConvertSettingsToWebKitSettings(converterSettings);

            // Fixed values, so ViewportWidth and ViewportHeight in converterSettings have no
            // effect on URL conversion.
            int viewPortWidth = 1024;
            int viewPortHeight = 768;

            settings.WebKitViewPort = new Size(viewPortWidth, viewPortHeight);
            settings.WebKitPath = WEB_KIT_BINARIES_PATH;

            string programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var tempFolder = Path.Combine(programDataFolder, "Temp");
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            settings.TempPath = tempFolder;

            HtmlToPdfConverter htmlConverter = new HtmlToPdfConverter();
            htmlConverter.RenderingEngine = HtmlRenderingEngine.WebKit;
            htmlConverter.ConverterSettings = settings;

            PdfDocument doc = htmlConverter.Convert(url);

            MemoryStream mem = new MemoryStream();
            doc.Save(mem);
            doc.Close();

            return mem;
        }

    }
}
