using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CoreLib.Diagnostics
{
    public partial class CoreProcessModule
    {
        /// <summary>
        /// Stores the file's associated icon as PNG bytes (Windows only; elsewhere IconData stays null).
        /// </summary>
        private void ParseFileIcon(string fileName)
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(fileName))
                return;

            using var icon = Icon.ExtractAssociatedIcon(fileName);
            if (icon == null)
                return;

            using var bitmap = icon.ToBitmap();
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            this.icon = stream.ToArray();
        }
    }
}
