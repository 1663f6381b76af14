using System;
using System.IO;
using System.Text.RegularExpressions;
using ServerService;
using Syncfusion.Drawing;
using Syncfusion.HtmlConverter;

namespace ReportEngine.Converters
{
    /// <summary>
    /// Prepares report HTML and settings for the HTML to PDF converter.
    /// </summary>
    public static class HtmlToPdfConverters
    {
        private static readonly Regex STYLESHEET = new(@"<link[^>]*href\s*=\s*""(?<href>[^""]+)""[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex IMAGE = new(@"(<img[^>]*src\s*=\s*"")(?<src>[^""]+)("")", RegexOptions.IgnoreCase);

        /// <summary>
        /// Puts the local stylesheets and images an HTML page links to into the page itself, so the
        /// converter needs no base URL. Links to files that are not found are left as they are.
        /// </summary>
        public static string EmbedResources(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;

            html = STYLESHEET.Replace(html, m =>
            {
                var file = LocalFile(m.Groups["href"].Value);
                return file == null || !m.Value.Contains("stylesheet", StringComparison.OrdinalIgnoreCase) ? m.Value : $"<style>{File.ReadAllText(file)}</style>";
            });

            return IMAGE.Replace(html, m =>
            {
                var file = LocalFile(m.Groups["src"].Value);
                if (file == null)
                    return m.Value;
                string type = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                type = type == "svg" ? "svg+xml" : type == "jpg" ? "jpeg" : type;
                return m.Groups[1].Value + $"data:image/{type};base64,{Convert.ToBase64String(File.ReadAllBytes(file))}" + m.Groups[2].Value;
            });
        }

        private static string LocalFile(string url)
        {
            if (url.Contains("://") || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return null;
            string relative = url.Split('?', '#')[0].TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar);
            foreach (var root in new[] { Path.Combine(AppContext.BaseDirectory, "wwwroot"), Path.Combine(Directory.GetCurrentDirectory(), "wwwroot") })
            {
                string path = Path.Combine(root, relative);
                if (File.Exists(path))
                    return path;
            }
            return null;
        }

        /// <summary>
        /// The converter settings for the page settings of a report.
        /// </summary>
        public static WebKitConverterSettings ConvertSettingsToWebKitSettings(HtmlToPdfConverterSettings converterSettings)
        {
            return new WebKitConverterSettings
            {
                WebKitViewPort = new Size(converterSettings.ViewportWidth, converterSettings.ViewportHeight),
            };
        }
    }
}
