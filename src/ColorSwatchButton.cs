using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    /// <summary>
    /// Colour picker button: a rounded field with a swatch of SwatchColor, its hex value and the
    /// button text.
    /// </summary>
    public sealed class ColorSwatchButton : RoundedButton
    {
        public Color SwatchColor { get; set; } = Color.Gray;

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintShape(e.Graphics);
            var swatch = new Rectangle(8, 5, Height - 10, Height - 10);
            using (GraphicsPath shape = RoundedPanel.RoundedShape(swatch, 5))
            using (var brush = new SolidBrush(SwatchColor))
            using (var pen = new Pen(DesktopTheme.Border))
            {
                e.Graphics.FillPath(brush, shape);
                e.Graphics.DrawPath(pen, shape);
            }
            string label = "#" + SwatchColor.R.ToString("X2") + SwatchColor.G.ToString("X2") + SwatchColor.B.ToString("X2") + "  " + Text;
            TextRenderer.DrawText(e.Graphics, label, Font, new Rectangle(swatch.Right + 8, 0, Width - swatch.Right - 12, Height), DesktopTheme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
