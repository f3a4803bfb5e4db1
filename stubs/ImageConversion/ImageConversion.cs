// Stand-in for Rei.ShaimPlugins.ImageConversion (a helper library of the Shaim plug-ins), which can't be had
// (see README.md).  Written from DefaultUI's one use of it (Icon.cs): a System.Drawing bitmap as a WPF BitmapSource.
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace Rei.ShaimPlugins.ImageConversion
{
    internal static class ImageConversion
    {
        public static BitmapSource BitmapToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}
