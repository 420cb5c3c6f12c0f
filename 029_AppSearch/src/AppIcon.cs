/*
 * The icon the shell shows for a file, as base64 text of a PNG image (System.Drawing, Windows
 * only).
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace AppSearch
{
    internal static class AppIcon
    {
        /// <summary>
        /// Throws when the file is missing or has no icon.
        /// </summary>
        internal static string ToBase64Png(string path)
        {
            using var icon = Icon.ExtractAssociatedIcon(path) ?? throw new FileNotFoundException("No icon.", path);
            using var bitmap = icon.ToBitmap();
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return Convert.ToBase64String(stream.ToArray());
        }
    }
}
