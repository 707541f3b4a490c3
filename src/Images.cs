using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Pritanex.Revit;

/// <summary>Textures as the viewer takes them: PNG, no larger than the texture limit.</summary>
public static class Images
{
    /// <summary>
    /// The original path when it is a PNG within the limit (0: no limit); else a PNG written into
    /// tmpDir, downscaled to fit the limit (scaled is then true) or only re-encoded. Null when the
    /// file is no readable image.
    /// </summary>
    public static string? Ready(string path, string tmpDir, int limit, out bool scaled)
    {
        scaled = false;
        try
        {
            using var img = Image.FromFile(path);
            int longest = Math.Max(img.Width, img.Height);
            bool fits = limit <= 0 || longest <= limit;
            if (fits && img.RawFormat.Equals(ImageFormat.Png)) return path;
            double f = fits ? 1 : (double)limit / longest;
            string ready = Path.Combine(tmpDir, Guid.NewGuid().ToString("N")[..8] + "-" + Path.GetFileNameWithoutExtension(path) + ".png");
            using (var bmp = new Bitmap(img, Math.Max(1, (int)Math.Round(img.Width * f)), Math.Max(1, (int)Math.Round(img.Height * f))))
                bmp.Save(ready, ImageFormat.Png);
            scaled = !fits;
            return ready;
        }
        catch (Exception) { return null; }
    }
}
