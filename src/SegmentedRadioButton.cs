/*
 * Renders a radio button as a rounded segment. The control's Region is clipped to a rounded path
 * whenever the handle is created or the size changes, so clicks and drawing stay inside the
 * corners. Painting fills a highlight with a border only when checked, then centres the text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AStockFloatWatch {
internal sealed class SegmentedRadioButton : RadioButton {
    internal SegmentedRadioButton() {
        Appearance = Appearance.Button; AutoSize = false; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        TextAlign = ContentAlignment.MiddleCenter; Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Checked state decides fill, border and text colour in OnPaint, so any change needs a
        // repaint.
        CheckedChanged += delegate { Invalidate(); };
    }
    protected override void OnHandleCreated(System.EventArgs e) { base.OnHandleCreated(e); UpdateShape(); } protected override void OnResize(System.EventArgs e) { base.OnResize(e); UpdateShape(); }
    /// <summary>
    /// Tiny sizes are skipped. The previous Region is disposed only after the new one is assigned,
    /// so the control never holds a disposed region.
    /// </summary>
    private void UpdateShape() { if (Width < 2 || Height < 2) return; using (GraphicsPath p = RoundedPanel.RoundedShape(new Rectangle(0, 0, Width, Height), 12)) { Region old = Region; Region = new Region(p); if (old != null) old.Dispose(); } }
    protected override void OnPaint(PaintEventArgs e) {
        // Clearing to the parent's colour hides whatever sits outside the rounded shape; the
        // Surface colour is used when there is no parent.
        e.Graphics.Clear(Parent?.BackColor ?? DesktopTheme.Surface); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var shape = RoundedPanel.RoundedShape(new Rectangle(0, 0, Width, Height), 12)) using (var fill = new SolidBrush(Checked ? DesktopTheme.PaleBlue : DesktopTheme.Surface)) {
            e.Graphics.FillPath(fill, shape);
            // The border path is one pixel smaller so its right and bottom edges fall inside the
            // client area and are not cut off.
            if (Checked) using (var border = RoundedPanel.RoundedShape(new Rectangle(0, 0, Width - 1, Height - 1), 12)) using (var pen = new Pen(DesktopTheme.Border)) e.Graphics.DrawPath(pen, border);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Checked ? DesktopTheme.ActionInk : DesktopTheme.Secondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
    }
}}
