using System.Drawing.Drawing2D;

namespace FenraVan;

internal sealed class OmicronButton : Button
{
    public OmicronButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = new Font("Georgia", 10, FontStyle.Bold); Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; var bounds = new Rectangle(0, 0, Width, Height);
        using var fill = new LinearGradientBrush(bounds, Enabled ? Color.FromArgb(64, 52, 35) : Color.FromArgb(36, 34, 32), Enabled ? Color.FromArgb(30, 26, 21) : Color.FromArgb(26, 25, 24), 90);
        using var border = new Pen(Enabled ? Color.FromArgb(131, 106, 67) : Color.FromArgb(68, 61, 50));
        g.FillRectangle(fill, bounds); g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(g, Text, Font, bounds, Enabled ? Color.FromArgb(232, 207, 151) : Color.FromArgb(105, 96, 82), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
