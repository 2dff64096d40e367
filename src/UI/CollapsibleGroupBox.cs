using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.UI;

/// <summary>
/// A group box that can collapse to its header alone. It shows a right-pointing triangle when
/// collapsed and a down-pointing one when expanded.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CollapsibleGroupBox : GroupBox
{
    private const int HeaderHeight = 18;   // click within this strip toggles the group

    private int _expandedHeight;
    private bool _collapsed;

    public CollapsibleGroupBox()
    {
        Cursor = Cursors.Default;
        DoubleBuffered = true;
    }

    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value)
                return;

            // Only the expanded height is saved; a collapsed box reports its header height, so
            // saving it here would lose the size to restore.
            if (value)
                _expandedHeight = Height;

            _collapsed = value;
            foreach (Control child in Controls)
                child.Visible = !value;
            // Collapsed height is the header strip plus 6, 24 pixels in all, leaving the frame's
            // lower edge visible.
            Height = value ? HeaderHeight + 6 : _expandedHeight;
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Any press in the top 18 pixels toggles, not only one on the triangle; the press is not
        // passed to the base there.
        if (e.Y <= HeaderHeight)
        {
            Collapsed = !Collapsed;
            return;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        Cursor = e.Y <= HeaderHeight ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The triangle is redrawn on every paint over the base frame and caption, which is why the
        // setter invalidates.
        var triangle = _collapsed
            ? new[] { new PointF(7, 4), new PointF(12, 8.5f), new PointF(7, 13) }   // pointing right
            : new[] { new PointF(5, 6), new PointF(13, 6), new PointF(9, 11.5f) };  // pointing down
        using var brush = new SolidBrush(Color.FromArgb(90, 90, 90));
        e.Graphics.FillPolygon(brush, triangle);
    }
}
