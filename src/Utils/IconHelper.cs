/*
 * Turns an embedded image resource into a square IPictureDisp for Inventor button icons. The image
 * is read from the executing assembly and scaled to size×size on a transparent background. It is
 * then flattened onto white in a 24-bit bitmap before conversion. LoadPictureDisp returns null for
 * a blank name or any failure along the way.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using stdole;

namespace GalnoNia.Utils
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class IconHelper
    {
        public static IPictureDisp? LoadPictureDisp(string resourceName, int size)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return null;
            }

            try
            {
                using Bitmap resized = LoadBitmap(resourceName, size);
                using Bitmap bitmap = ToOpaqueBitmap(resized);
                return PictureConverter.FromBitmap(bitmap);
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap LoadBitmap(string resourceName, int size)
        {
            using Bitmap source = LoadSourceBitmap(resourceName);
            // A missing resource comes back from LoadSourceBitmap as null; drawing it throws
            // inside ResizeBitmap, and LoadPictureDisp turns that into a null result.
            return ResizeBitmap(source, size);
        }

        private static Bitmap? LoadSourceBitmap(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }

            // Copied, because a bitmap read from a stream needs that stream for as long as it lives.
            using var image = new Bitmap(stream);
            return new Bitmap(image);
        }

        private static Bitmap ResizeBitmap(Bitmap source, int size)
        {
            // The source is stretched to fill the square, so the aspect ratio is not kept; a 64×32
            // image becomes 16×16.
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            try
            {
                using Graphics graphics = Graphics.FromImage(bitmap);
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, size, size);
                return bitmap;
            }
            catch
            {
                // The caller never receives the bitmap on failure, so it is disposed here before
                // rethrowing.
                bitmap.Dispose();
                throw;
            }
        }

        private static Bitmap ToOpaqueBitmap(Bitmap source)
        {
            var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using Graphics graphics = Graphics.FromImage(bitmap);
            // Transparent pixels become white, and semi-transparent edges blend with white.
            graphics.Clear(Color.White);
            graphics.DrawImage(source, 0, 0, source.Width, source.Height);
            return bitmap;
        }

        /// <summary>
        /// Derives from AxHost only to reach its protected static GetIPictureDispFromPicture; the
        /// private constructor means it is never instantiated.
        /// </summary>
        private sealed class PictureConverter : AxHost
        {
            private PictureConverter()
                : base(string.Empty)
            {
            }

            public static IPictureDisp FromBitmap(Bitmap bitmap)
            {
                return (IPictureDisp)GetIPictureDispFromPicture(bitmap);
            }
        }
    }
}
