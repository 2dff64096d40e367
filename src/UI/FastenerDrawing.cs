/*
 * Draws a scaled side view of a bolted joint into a rectangle: hatched flanges, the screw with its
 * shank and thread marks, the head, washers on both sides and a nut, then two caption lines. The
 * caller fills a Stack with dimensions, and its derived NeededMm, SpareMm and LongEnough drive
 * both where the nut sits and what the caption says. Draw works out one millimetre-to-pixel scale
 * from the longest and widest parts. It then paints back to front so later boxes cover earlier
 * ones. An exception during painting is swallowed and leaves whatever was already painted.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.UI
{
    /// <summary>
    /// Draws the selected screw through the flanges it clamps, washers and nut with it.
    ///
    /// A stack that cannot be drawn leaves the area empty instead of throwing.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class FastenerDrawing
    {
        // The screw and its head; lighter than the flanges so the bolt reads first.
        private static readonly Color Screw = Color.FromArgb(222, 226, 230);
        private static readonly Color Washer = Color.FromArgb(186, 192, 198);
        private static readonly Color Nut = Color.FromArgb(160, 167, 174);
        private static readonly Color SteelDark = Color.FromArgb(170, 175, 180);
        private static readonly Color Plate = Color.FromArgb(196, 206, 216);
        /// <summary>
        /// Used for the nut's edge and the warning text when the screw cannot span the stack.
        /// </summary>
        private static readonly Color Short = Color.FromArgb(196, 72, 72);
        private static readonly Color Edge = Color.FromArgb(110, 118, 126);

        /// <summary>
        /// Everything the drawing states, worked out once.
        /// </summary>
        public sealed class Stack
        {
            /// <summary>Thickness to bolt through.</summary>
            public double GripMm { get; set; }

            /// <summary>
            /// When false, Draw shows only a prompt, and LongEnough reports true whatever the
            /// lengths are.
            /// </summary>
            public bool HasScrew { get; set; }
            public bool HasWasher { get; set; }
            public bool HasNut { get; set; }

            /// <summary>
            /// All dimensions are in millimetres; a zero size draws no box, because Box skips
            /// non-positive widths and heights.
            /// </summary>
            public double ScrewDiameterMm { get; set; }
            public double ScrewLengthMm { get; set; }
            public double ScrewThreadLengthMm { get; set; }
            public double ScrewAcrossFlatsMm { get; set; }
            public double ScrewHeadHeightMm { get; set; }
            public double WasherOuterMm { get; set; }
            public double WasherThicknessMm { get; set; }
            public double NutAcrossFlatsMm { get; set; }
            public double NutThicknessMm { get; set; }

            /// <summary>Thread left past a bolted nut, when one is asked for.</summary>
            public double OvershootMm { get; set; }

            /// <summary>Thickness clamped between the head and the nut.</summary>
            public double NeededMm => GripMm + (HasWasher ? 2 * WasherThicknessMm : 0d) + (HasNut ? NutThicknessMm : 0d);

            /// <summary>Screw length minus the <see cref="NeededMm">stack</see>; negative is "too short".</summary>
            public double SpareMm => ScrewLengthMm - NeededMm;

            /// <summary>
            /// Example: grip 20, washers 2 each and nut 8 give NeededMm 32; a 30 mm screw has
            /// SpareMm -2, so this is false.
            /// </summary>
            public bool LongEnough => !HasScrew || SpareMm >= 0d;
        }

        /// <summary>
        /// Draws the stack into <paramref name="area"/>, side view: head on the left, thread to the
        /// right, flanges in the middle. Scale is drawn from the real lengths.
        /// </summary>
        public static void Draw(Graphics g, Rectangle area, Stack stack)
        {
            // Below this size the fixed 14 px margins and 34 px caption band leave too little room
            // to draw.
            if (g == null || stack == null || area.Width < 40 || area.Height < 30)
            {
                return;
            }

            try
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                if (!stack.HasScrew)
                {
                    Say(g, area, "Pick a screw to see the stack.");
                    return;
                }

                // Floored at 1 mm so that a missing head height still leaves a visible head and a
                // positive total length.
                double headHeight = Math.Max(1d, stack.ScrewHeadHeightMm);
                // Takes the longer of screw and stack so that a too-short screw still leaves room
                // for the nut beyond its tip.
                double totalLength = headHeight + Math.Max(stack.ScrewLengthMm, stack.NeededMm);
                // The widest part sets the vertical extent: head or nut across flats, washer outer
                // diameter or screw diameter, counting the nut and washer only when present.
                double width = Math.Max(Math.Max(stack.ScrewAcrossFlatsMm,
                    stack.HasNut ? stack.NutAcrossFlatsMm : 0d),
                    Math.Max(stack.HasWasher ? stack.WasherOuterMm : 0d, stack.ScrewDiameterMm));
                // Pads by 35% or 8 mm, whichever is larger: a 13 mm width gives max(17.55, 21) =
                // 21, while 40 gives max(54, 48) = 54.
                width = Math.Max(width * 1.35, width + 8d);

                // headHeight is at least 1 and the padded width at least 8 for non-negative
                // inputs, so this branch is reached only with negative dimensions.
                if (totalLength <= 0d || width <= 0d)
                {
                    Say(g, area, "That part publishes no dimensions to draw.");
                    return;
                }

                // Room is left at the bottom for the summary line.
                var frame = new Rectangle(area.Left + 14, area.Top + 14, area.Width - 28, area.Height - 28 - 34);
                // Length runs horizontally and width vertically; the smaller ratio makes the whole
                // drawing fit both ways.
                double scale = Math.Min(frame.Width / totalLength, frame.Height / width);
                // This happens when the frame has no positive width or height after the margins
                // and caption band are taken off.
                if (scale <= 0d)
                {
                    return;
                }

                // Centres the drawing horizontally in the frame; vertical centring comes from the
                // centre line below.
                double left = frame.Left + ((frame.Width - totalLength * scale) / 2d);
                // X turns a position along the bolt axis into a pixel column, and Half turns a
                // size into half its pixel height so boxes can be centred on the axis.
                float X(double mm) => (float)(left + (mm * scale));
                float Half(double mm) => (float)((mm * scale) / 2d);
                float centre = frame.Top + (frame.Height / 2f);

                // The flanges start after the head and, when present, the washer under it.
                double gripStart = headHeight + (stack.HasWasher ? stack.WasherThicknessMm : 0d);

                // Flanges behind the bolt: the grip.
                if (stack.GripMm > 0d)
                {
                    // The plates are 78% of the padded width, so they stand out above and below
                    // the bolt.
                    var plate = new RectangleF(X(gripStart), centre - Half(width * 0.78), (float)(stack.GripMm * scale), Half(width * 0.78) * 2f);
                    using (var brush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DottedDiamond, SteelDark, Plate))
                    using (var pen = new Pen(Edge, 1.2f))
                    {
                        // Filled first so that the screw, washers and nut drawn later lie on top
                        // of the flanges.
                        g.FillRectangle(brush, plate);
                        g.DrawRectangle(pen, plate.X, plate.Y, plate.Width, plate.Height);
                    }
                }

                // The screw itself; the thread runs back from its end, the shank under it.
                float screwTop = centre - Half(stack.ScrewDiameterMm);
                float screwHeight = Half(stack.ScrewDiameterMm) * 2f;
                // The screw length is measured from the underside of the head, so its tip lies at
                // headHeight plus length.
                double screwEnd = headHeight + stack.ScrewLengthMm;
                Box(g, X(headHeight), screwTop, X(screwEnd) - X(headHeight), screwHeight, Screw);

                if (stack.ScrewThreadLengthMm > 0d)
                {
                    // Clamped to the head so that a thread longer than the screw is not drawn into
                    // the head.
                    double shankEnd = Math.Max(headHeight, screwEnd - stack.ScrewThreadLengthMm);
                    Threads(g, X(shankEnd), X(screwEnd), screwTop, screwHeight);
                }

                // Head: across flats on the side view - a rectangle the flat distance tall.
                Box(g, X(0d), centre - Half(stack.ScrewAcrossFlatsMm), X(headHeight) - X(0d), Half(stack.ScrewAcrossFlatsMm) * 2f, Screw);

                // Drawn after the screw and head: the near washer sits under the head, and the far
                // one follows the grip.
                if (stack.HasWasher && stack.WasherThicknessMm > 0d)
                {
                    Box(g, X(headHeight), centre - Half(stack.WasherOuterMm), (float)(stack.WasherThicknessMm * scale), Half(stack.WasherOuterMm) * 2f, Washer);
                    double far = gripStart + stack.GripMm;
                    Box(g, X(far), centre - Half(stack.WasherOuterMm), (float)(stack.WasherThicknessMm * scale), Half(stack.WasherOuterMm) * 2f, Washer);
                }

                if (stack.HasNut && stack.NutThicknessMm > 0d)
                {
                    // The nut ends where the stack ends: with head 8, grip 20, washers 2 and nut
                    // 8, NeededMm is 32 and the nut starts at 8 + 32 - 8 = 32, just past the far
                    // washer.
                    double nutStart = headHeight + stack.NeededMm - stack.NutThicknessMm;
                    bool tooShort = !stack.LongEnough;
                    // A too-short screw gets a pale red nut with a red edge; it shows past the
                    // screw tip because totalLength was extended to the stack.
                    Box(g, X(nutStart), centre - Half(stack.NutAcrossFlatsMm), (float)(stack.NutThicknessMm * scale), Half(stack.NutAcrossFlatsMm) * 2f,
                        tooShort ? Color.FromArgb(246, 222, 222) : Nut, tooShort ? Short : (Color?)null);
                }

                Caption(g, area, stack);
            }
            catch
            {
                // Painting must never throw into the host; a blank area is the fallback.
            }
        }

        /// <summary>
        /// Shared by every solid part; non-positive sizes are skipped, and the edge defaults to the
        /// common outline colour.
        /// </summary>
        private static void Box(Graphics g, float x, float y, float width, float height, Color fill, Color? edge = null)
        {
            if (width <= 0f || height <= 0f)
            {
                return;
            }

            using (var brush = new SolidBrush(fill))
            using (var pen = new Pen(edge ?? Edge, 1.2f))
            {
                g.FillRectangle(brush, x, y, width, height);
                g.DrawRectangle(pen, x, y, width, height);
            }
        }

        /// <summary>Thread marks: cross lines, no professional thread profile - it is a picture.</summary>
        private static void Threads(Graphics g, float from, float to, float top, float height)
        {
            // Spans under 4 px get no marks.
            if (to - from < 4f)
            {
                return;
            }

            using (var pen = new Pen(Color.FromArgb(150, 156, 162), 1f))
            {
                // The pitch is a span divided by 18, but at least 3 px: a 90 px thread gives 5 px
                // and 18 lines starting at 2.5 px, and a 30 px thread gives 3 px and 10 lines.
                float pitch = Math.Max(3f, (to - from) / 18f);
                for (float x = from + (pitch / 2f); x < to; x += pitch)
                {
                    g.DrawLine(pen, x, top + 1f, x, top + height - 1f);
                }
            }
        }

        private static void Caption(Graphics g, Rectangle area, Stack stack)
        {
            using (var font = new Font("Segoe UI", 8.25f))
            using (var muted = new SolidBrush(Color.DimGray))
            using (var warning = new SolidBrush(Short))
            {
                // Every number goes through Round, so a 12 mm screw reads "M12", not "M12.0".
                string summary = "M" + Round(stack.ScrewDiameterMm) + " x " + Round(stack.ScrewLengthMm) +
                    "   grip " + Round(stack.GripMm) + " mm";
                if (stack.HasWasher)
                {
                    summary += "   washers 2 x " + Round(stack.WasherThicknessMm);
                }
                if (stack.HasNut)
                {
                    summary += "   nut " + Round(stack.NutThicknessMm);
                }

                // Both caption lines sit inside the 34 px band kept free below the frame, the
                // summary 32 px and the verdict 17 px above the bottom.
                g.DrawString(summary, font, muted, area.Left + 14, area.Bottom - 32);

                float y = area.Bottom - 17;
                // Too short takes precedence; the overshoot note appears only when an overshoot is
                // asked for and the spare thread falls below it.
                if (!stack.LongEnough)
                {
                    g.DrawString("Too short: the stack is " + Round(stack.NeededMm) + " mm and the screw reaches " + Round(stack.ScrewLengthMm) + ".", font, warning, area.Left + 14, y);
                }
                else if (stack.OvershootMm > 0d && stack.SpareMm < stack.OvershootMm)
                {
                    g.DrawString("Spans the " + Round(stack.NeededMm) + " mm stack, but only " + Round(stack.SpareMm) + " mm of thread stands past the nut - " + Round(stack.OvershootMm) + " is wanted.", font, muted, area.Left + 14, y);
                }
                else
                {
                    g.DrawString("Spans the " + Round(stack.NeededMm) + " mm stack, with " + Round(stack.SpareMm) + " mm of thread past the nut.", font, muted, area.Left + 14, y);
                }
            }
        }

        /// <summary>
        /// Used instead of a drawing, at the top left with the same 14 px margin as the caption.
        /// </summary>
        private static void Say(Graphics g, Rectangle area, string message)
        {
            using (var font = new Font("Segoe UI", 8.25f))
            using (var muted = new SolidBrush(Color.DimGray))
            {
                g.DrawString(message, font, muted, area.Left + 14, area.Top + 12);
            }
        }

        /// <summary>
        /// At most one decimal in the current culture's format: 8 gives "8" and 12.34 gives "12.3".
        /// </summary>
        private static string Round(double mm) => mm.ToString("0.#");
    }
}
