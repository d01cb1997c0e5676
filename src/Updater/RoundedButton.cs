/*
 * Draws a flat button with rounded corners entirely in its own OnPaint. The fill is dark, lighter
 * while the pointer is over it, and light grey with grey text when the button is disabled. The
 * mouse enter and leave overrides keep the hover flag current and force a repaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Updater;

internal sealed partial class RoundedButton : Button
{
    private bool mouseOver;

    public RoundedButton()
    {
        // UserPaint hands all drawing to OnPaint, and double buffering keeps the repaint on each
        // hover change from flickering.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Font = new(Resources.Labels.F(), 11F, FontStyle.Bold);
        Cursor = Cursors.Hand;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        mouseOver = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        mouseOver = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing with the parent's colour makes the corners cut off by the arcs blend into the
        // background, or white when there is no parent.
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // AddArc takes this value as the arc's width and height, so it is the corner's diameter:
        // 12 pixels at 96 DPI, 15 at 120 DPI.
        float radius = 12F * DeviceDpi / 96F;
        RectangleF bounds = new(.5F, .5F, Width - 1F, Height - 1F);
        using GraphicsPath path = new();
        path.AddArc(bounds.Left, bounds.Top, radius, radius, 180, 90);
        path.AddArc(bounds.Right - radius, bounds.Top, radius, radius, 270, 90);
        path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - radius, radius, radius, 90, 90);
        path.CloseFigure();
        Color fill = !Enabled ? Color.FromArgb(235, 235, 235) : mouseOver ? Color.FromArgb(45, 45, 45) : Color.FromArgb(23, 23, 23);
        using SolidBrush brush = new(fill);
        e.Graphics.FillPath(brush, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? Color.White : Color.FromArgb(105, 105, 105), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        // The focus rectangle is inset 5 pixels so it stays inside the rounded fill.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -5, -5), Color.White, Color.Black);
    }
}
