/*
 * Makes 16-pixel line icons for steel section types, plus one icon for all profiles, drawn in dark
 * grey on a transparent background. Each image is drawn on its first request and kept in a static
 * field or dictionary. Later calls hand back the same Image instance, so a caller that disposes it
 * breaks every other user.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;
using GalnoNia.Models.Steel;

namespace GalnoNia.UI
{
    /// <summary>
    /// Small pictures of every steel section the panel can resolve, one icon per section type.
    ///
    /// Built once, drawn as images with fixed colors.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ProfileGlyphs
    {
        /// <summary>
        /// Both width and height of every icon; the hard-coded coordinates in Draw and All assume
        /// this size.
        /// </summary>
        private const int Size = 16;

        /// <summary>
        /// Holds one image per section type for the life of the process.
        /// </summary>
        private static readonly Dictionary<SteelProfileSectionType, Image> Cache = new Dictionary<SteelProfileSectionType, Image>();
        private static Image _allGlyph;

        /// <summary>All profiles: 16 px.</summary>
        public static Image All()
        {
            // Drawn lazily on first use, then reused.
            if (_allGlyph != null)
            {
                return _allGlyph;
            }

            // NewBitmap passes ownership of the Graphics and Pen to the caller; the using blocks
            // release them while the bitmap itself is kept.
            Bitmap bmp = NewBitmap(out Graphics g, out Pen pen);
            using (g)
            using (pen)
            {
                // Its four strokes stay inside the same 3..13 px box as the section icons.
                g.DrawLine(pen, 3, 3, 3, 13);
                g.DrawLine(pen, 7, 3, 12, 3);
                g.DrawLine(pen, 9.5f, 3, 9.5f, 13);
                g.DrawLine(pen, 3, 13, 12, 13);
            }

            _allGlyph = bmp;
            return _allGlyph;
        }

        public static Image For(SteelProfileSectionType sectionType)
        {
            // A section type is drawn only once; repeat requests return the cached instance.
            if (Cache.TryGetValue(sectionType, out Image cached))
            {
                return cached;
            }

            Image drawn = Draw(sectionType);
            // Stores the new image under its type, so later calls take the cached path above.
            Cache[sectionType] = drawn;
            return drawn;
        }

        private static Image Draw(SteelProfileSectionType sectionType)
        {
            Bitmap bmp = NewBitmap(out Graphics g, out Pen pen);
            using (g)
            using (pen)
            {
                // Each case draws within about 2..14 px so that icons line up when shown side by
                // side.
                switch (sectionType)
                {
                    case SteelProfileSectionType.I:
                        g.DrawLine(pen, 3, 3, 13, 3);
                        g.DrawLine(pen, 8, 3, 8, 13);
                        g.DrawLine(pen, 3, 13, 13, 13);
                        break;
                    case SteelProfileSectionType.U:
                        g.DrawLine(pen, 4, 3, 4, 13);
                        g.DrawLine(pen, 4, 3, 12, 3);
                        g.DrawLine(pen, 4, 13, 12, 13);
                        break;
                    case SteelProfileSectionType.L:
                        g.DrawLine(pen, 4, 3, 4, 13);
                        g.DrawLine(pen, 4, 13, 13, 13);
                        break;
                    case SteelProfileSectionType.T:
                        g.DrawLine(pen, 3, 4, 13, 4);
                        g.DrawLine(pen, 8, 4, 8, 13);
                        break;
                    case SteelProfileSectionType.Shs:
                        g.DrawRectangle(pen, 3, 3, 10, 10);
                        break;
                    case SteelProfileSectionType.Rhs:
                        g.DrawRectangle(pen, 2, 4, 12, 8);
                        break;
                    case SteelProfileSectionType.Chs:
                        // A hollow ring made of two concentric circles, unlike the filled disc
                        // below.
                        g.DrawEllipse(pen, 3, 3, 10, 10);
                        g.DrawEllipse(pen, 5.5f, 5.5f, 5, 5);
                        break;
                    case SteelProfileSectionType.Round:
                        // The fill takes the pen's colour so filled and stroked icons match.
                        using (var brush = new SolidBrush(pen.Color))
                        {
                            g.FillEllipse(brush, 3, 3, 10, 10);
                        }
                        break;
                    case SteelProfileSectionType.Flat:
                        using (var brush = new SolidBrush(pen.Color))
                        {
                            g.FillRectangle(brush, 2, 6, 12, 4);
                        }
                        break;
                    // Types without a case of their own get the same square as Shs.
                    default:
                        g.DrawRectangle(pen, 3, 3, 10, 10);
                        break;
                }
            }

            return bmp;
        }

        private static Bitmap NewBitmap(out Graphics graphics, out Pen pen)
        {
            // A Bitmap made from only a size uses a 32-bit ARGB format, so the transparent clear
            // below keeps an alpha background.
            var bmp = new Bitmap(Size, Size);
            graphics = Graphics.FromImage(bmp);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            // At 1.6 px with antialiasing, strokes read clearly at icon size.
            pen = new Pen(Color.FromArgb(70, 70, 70), 1.6f);
            return bmp;
        }
    }
}
