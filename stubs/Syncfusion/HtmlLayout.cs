// Stand-in for the Syncfusion HTML rendering engine : lays out the text blocks and tables of an HTML document on PDF pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using HtmlAgilityPack;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Syncfusion.HtmlConverter;

namespace Syncfusion.Pdf
{
    internal sealed class HtmlLayout
    {
        private const double MARGIN = 36;
        private const string FAMILY = "Report Sans";

        private static readonly HashSet<string> BLOCKS = new(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "br", "li", "ul", "ol", "section", "article", "header", "footer", "hr",
            "h1", "h2", "h3", "h4", "h5", "h6", "dt", "dd", "dl", "form", "fieldset", "legend", "label", "caption"
        };

        /// <summary>
        /// Styles and form controls are dropped, and images draw nothing, unlike the WebKit engine,
        /// which renders the page with its CSS.
        /// </summary>
        private static readonly HashSet<string> SKIPPED = new(StringComparer.OrdinalIgnoreCase)
        {
            "head", "script", "style", "noscript", "template", "title", "select", "option", "button", "input"
        };

        private readonly PdfSharp.Pdf.PdfDocument _document = new();
        private readonly double _scale;
        private XGraphics _graphics;
        private PdfPage _page;
        private double _y;
        private string _text = string.Empty;

        static HtmlLayout()
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new FileFontResolver();
        }

        private HtmlLayout(WebKitConverterSettings settings)
        {
            int width = settings.WebKitViewPort.Width > 0 ? settings.WebKitViewPort.Width : 1024;
            // The viewport is fitted to the page width: a wider viewport gives smaller text.
            _scale = Math.Min(1.0, 1024.0 / width);
        }

        public static PdfSharp.Pdf.PdfDocument Render(string html, WebKitConverterSettings settings)
        {
            var layout = new HtmlLayout(settings);
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            layout.NewPage();
            var root = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
            layout.Walk(root);
            layout.FlushText(layout.FontFor("p"));
            layout._graphics.Dispose();
            return layout._document;
        }

        private XFont FontFor(string tag)
        {
            double size = tag.ToLowerInvariant() switch
            {
                "h1" => 18, "h2" => 16, "h3" => 14, "h4" => 12, "h5" => 11, "h6" => 10, _ => 10
            };
            bool bold = tag.Length == 2 && tag[0] == 'h' && char.IsDigit(tag[1]) || tag == "th";
            return new XFont(FAMILY, size * _scale, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        }

        private double Width => _page.Width.Point - 2 * MARGIN;

        private void NewPage()
        {
            _graphics?.Dispose();
            _page = _document.AddPage();
            _graphics = XGraphics.FromPdfPage(_page);
            _y = MARGIN;
        }

        private void Walk(HtmlNode node)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType == HtmlNodeType.Text)
                {
                    _text += WebUtility.HtmlDecode(child.InnerText);
                    continue;
                }
                if (child.NodeType != HtmlNodeType.Element || SKIPPED.Contains(child.Name))
                    continue;

                if (child.Name.Equals("table", StringComparison.OrdinalIgnoreCase))
                {
                    FlushText(FontFor("p"));
                    DrawTable(child);
                }
                else if (BLOCKS.Contains(child.Name))
                {
                    FlushText(FontFor("p"));
                    Walk(child);
                    FlushText(FontFor(child.Name));
                }
                else
                {
                    _text += " ";
                    Walk(child);
                    _text += " ";
                }
            }
        }

        private static string Clean(string text) => string.Join(" ", (text ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        private void FlushText(XFont font)
        {
            string text = Clean(_text);
            _text = string.Empty;
            if (text.Length == 0)
                return;
            foreach (var line in Wrap(text, font, Width))
            {
                double height = font.GetHeight() * 1.2;
                if (_y + height > _page.Height.Point - MARGIN)
                    NewPage();
                _graphics.DrawString(line, font, XBrushes.Black, new XRect(MARGIN, _y, Width, height), XStringFormats.TopLeft);
                _y += height;
            }
            _y += font.GetHeight() * 0.4;
        }

        private List<string> Wrap(string text, XFont font, double width)
        {
            var lines = new List<string>();
            string current = string.Empty;
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && _graphics.MeasureString(candidate, font).Width > width)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                    current = candidate;

                // A single word wider than the box is cut into pieces that fit.
                while (_graphics.MeasureString(current, font).Width > width && current.Length > 1)
                {
                    int n = current.Length - 1;
                    while (n > 1 && _graphics.MeasureString(current.Substring(0, n), font).Width > width)
                        n--;
                    lines.Add(current.Substring(0, n));
                    current = current.Substring(n);
                }
            }
            if (current.Length > 0)
                lines.Add(current);
            return lines;
        }

        private void DrawTable(HtmlNode table)
        {
            var rows = table.Descendants()
                .Where(n => n.Name.Equals("tr", StringComparison.OrdinalIgnoreCase) && n.Ancestors("table").FirstOrDefault() == table)
                .Select(tr => tr.ChildNodes.Where(c => c.Name == "td" || c.Name == "th").ToList())
                .Where(cells => cells.Count > 0)
                .ToList();
            if (rows.Count == 0)
                return;

            int columns = rows.Max(r => r.Sum(Span));
            double columnWidth = Width / columns;
            const double pad = 2;
            var pen = new XPen(XColors.Gray, 0.5);

            foreach (var row in rows)
            {
                var cells = new List<(double x, double w, XFont font, List<string> lines)>();
                double x = MARGIN;
                foreach (var cell in row)
                {
                    double w = columnWidth * Span(cell);
                    var font = FontFor(cell.Name);
                    cells.Add((x, w, font, Wrap(Clean(WebUtility.HtmlDecode(cell.InnerText)), font, w - 2 * pad)));
                    x += w;
                }
                double height = cells.Max(c => Math.Max(1, c.lines.Count) * c.font.GetHeight() * 1.2) + 2 * pad;
                if (_y + height > _page.Height.Point - MARGIN)
                    NewPage();
                foreach (var c in cells)
                {
                    _graphics.DrawRectangle(pen, c.x, _y, c.w, height);
                    double ly = _y + pad;
                    foreach (var line in c.lines)
                    {
                        _graphics.DrawString(line, c.font, XBrushes.Black, new XRect(c.x + pad, ly, c.w - 2 * pad, c.font.GetHeight() * 1.2), XStringFormats.TopLeft);
                        ly += c.font.GetHeight() * 1.2;
                    }
                }
                _y += height;
            }
            _y += 8;
        }

        /// <summary>
        /// Only colspan is read; rowspan is ignored, unlike the WebKit engine's table layout.
        /// </summary>
        private static int Span(HtmlNode cell) => Math.Max(1, cell.GetAttributeValue("colspan", 1));

        /// <summary>
        /// Gives PDFsharp the font files of this machine: a sans-serif TrueType font from the usual font folders.
        /// </summary>
        private sealed class FileFontResolver : IFontResolver
        {
            private static readonly string[] FOLDERS =
            {
                "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts",
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
            };

            private static readonly string[] REGULAR = { "DejaVuSans.ttf", "LiberationSans-Regular.ttf", "arial.ttf", "FreeSans.ttf" };
            private static readonly string[] BOLD = { "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf", "arialbd.ttf", "FreeSansBold.ttf" };

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                // Every family maps to one sans face and italic is dropped, whereas the WebKit
                // engine uses the fonts the page names.
                return new FontResolverInfo(isBold ? "bold" : "regular");
            }

            public byte[] GetFont(string faceName)
            {
                string path = Find(faceName == "bold" ? BOLD : REGULAR) ?? Find(REGULAR)
                    ?? FOLDERS.Where(Directory.Exists).SelectMany(f => Directory.EnumerateFiles(f, "*.ttf", SearchOption.AllDirectories)).FirstOrDefault();
                if (path == null)
                    throw new FileNotFoundException("No TrueType font found for the PDF text.");
                return File.ReadAllBytes(path);
            }

            private static string Find(string[] names)
            {
                foreach (var folder in FOLDERS.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
                    foreach (var name in names)
                    {
                        var file = Directory.EnumerateFiles(folder, name, SearchOption.AllDirectories).FirstOrDefault();
                        if (file != null)
                            return file;
                    }
                return null;
            }
        }
    }
}
