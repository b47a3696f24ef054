/*
 * Stands in front of a ComboBox as a flat rounded button that opens a context menu of the combo's
 * items. Choosing a menu item sets the combo's SelectedIndex, and the combo's SelectedIndexChanged
 * repaints the button. The combo stays the single source of the current selection, and the button
 * only displays it. The menu is built once from the items present at construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AStockFloatWatch {
internal sealed class SoftSelectButton : Button {
    private readonly ComboBox _source;
    private bool _hovered;
    private readonly ContextMenuStrip _menu = new ContextMenuStrip();
    internal SoftSelectButton(ComboBox source) {
        _source = source;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        _menu.ShowImageMargin = false;
        _menu.BackColor = DesktopTheme.Surface;
        _menu.ForeColor = DesktopTheme.Ink;
        _menu.Font = new Font("Microsoft YaHei UI", 9f);
        // Copying the loop variable into index gives each click handler its own value; capturing
        // itemIndex directly would make every item share the loop's final value.
        for (int itemIndex = 0; itemIndex < source.Items.Count; itemIndex++) { int index = itemIndex; _menu.Items.Add(Convert.ToString(source.Items[itemIndex]), null, delegate { _source.SelectedIndex = index; }); }
        // The menu opens just below the button's bottom edge, 4 px down.
        _source.SelectedIndexChanged += delegate { Invalidate(); }; Click += delegate { _menu.Show(this, new Point(0, Height + 4)); };
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(System.EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); } protected override void OnMouseLeave(System.EventArgs e) { _hovered = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Parent?.BackColor ?? DesktopTheme.Surface); e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var shape = RoundedPanel.RoundedShape(new Rectangle(0, 0, Width - 1, Height - 1), 11)) using (var fill = new SolidBrush(_hovered ? DesktopTheme.PaleBlue : DesktopTheme.Surface)) using (var border = new Pen(DesktopTheme.Border)) {
            e.Graphics.FillPath(fill, shape); e.Graphics.DrawPath(border, shape);
        }
        // The combo's selected item is drawn as text, with a placeholder when nothing is selected.
        // It is inset 13 px on the left and stops short of the right edge to leave room for the
        // arrow, with an ellipsis when too long.
        TextRenderer.DrawText(e.Graphics, Convert.ToString(_source.SelectedItem ?? "请选择"), Font, new Rectangle(13, 0, Width - 39, Height), DesktopTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
        using (var arrowFont = new Font("Arial", 7f)) TextRenderer.DrawText(e.Graphics, "▼", arrowFont, new Rectangle(Width - 25, 0, 16, Height), DesktopTheme.Secondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
    }
    /// <summary>
    /// The context menu is created and owned by this button, so it is disposed along with it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _menu.Dispose(); base.Dispose(disposing); }
}}
