// Stand-in for Syncfusion.Pdf : the PDF document the converter returns, kept as a PDFsharp document.
using System.IO;

namespace Syncfusion.Pdf
{
    public class PdfDocument
    {
        internal PdfDocument(PdfSharp.Pdf.PdfDocument document)
        {
            Document = document;
        }

        internal PdfSharp.Pdf.PdfDocument Document { get; }

        public void Save(Stream stream)
        {
            Document.Save(stream, false);
        }

        public void Close()
        {
            Document.Close();
        }
    }
}
