/*
 * A modal picker that takes a name or code, fetches matches through StockSearchService, lists them
 * and hands back the chosen symbol through SelectedSymbol with DialogResult.OK. The constructor
 * builds a compact layout, then ApplyModernLayout moves and restyles the same controls onto card
 * shapes painted by OnPaintBackground, so control bounds and painted rectangles have to be changed
 * together. SearchAsync stores each SearchResult in its list item's Tag, and AcceptSelected reads
 * it back from there. The search service lives as long as the form and is disposed when the form
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    public sealed class SearchDialog : BufferedDialog
    {
        /// <summary>
        /// Set only by AcceptSelected, so it stays null when the dialog is cancelled or closed any
        /// other way; read it only after ShowDialog returns OK.
        /// </summary>
        public string SelectedSymbol { get; private set; }

        /// <summary>
        /// Owned by this dialog and disposed in the FormClosed handler registered in the
        /// constructor.
        /// </summary>
        private readonly StockSearchService _service = new StockSearchService();
        private readonly TextBox _keyword = new TextBox();
        private readonly Button _search = new RoundedButton();
        private readonly ListView _results = new ListView();
        private readonly Button _add = new RoundedButton();
        private readonly Label _tip = new Label();
        /// <summary>
        /// Added as a child of _results in ApplyModernLayout, so it overlays the list as
        /// placeholder, loading and error text.
        /// </summary>
        private readonly Label _emptyState = new Label();

        public SearchDialog()
        {
            Text = "添加股票 / ETF / 指数";
            Font = new Font("Microsoft YaHei UI", 10f);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            _keyword.SetBounds(12, 12, 385, 26);
            _search.SetBounds(405, 10, 100, 29);
            _search.Text = "搜索";
            // SearchAsync catches its own exceptions, which matters here because an async event
            // lambda has no caller to observe a failure.
            _search.Click += async (s, e) => await SearchAsync();
            _keyword.KeyDown += async (s, e) =>
            {
                // SuppressKeyPress stops the Enter key from also reaching the single-line text box
                // as a keypress.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await SearchAsync(); }
            };
            _tip.SetBounds(12, 43, 493, 22);
            _tip.Text = "可输入名称或代码，例如：沪深300ETF、510300、159915、sh510300";
            _tip.ForeColor = Color.DimGray;
            _results.SetBounds(12, 68, 493, 238);
            _results.View = View.Details;
            _results.FullRowSelect = true;
            _results.HideSelection = false;
            _results.Columns.Add("代码", 90);
            _results.Columns.Add("名称", 260);
            _results.Columns.Add("类型", 110);
            _results.DoubleClick += delegate { AcceptSelected(); };
            // SearchAsync selects the first row after a non-empty search, which raises this event
            // and enables Add.
            _results.SelectedIndexChanged += delegate { _add.Enabled = _results.SelectedItems.Count > 0; };
            _add.SetBounds(324, 317, 85, 30);
            _add.Text = "添加";
            _add.Enabled = false;
            _add.Click += delegate { AcceptSelected(); };
            // Its DialogResult closes the modal dialog as Cancel without a handler, and
            // CancelButton below maps Escape to the same button.
            Button cancel = new RoundedButton { Text = "取消", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(420, 317, 85, 30);
            Controls.AddRange(new Control[] { _keyword, _search, _tip, _results, _add, cancel });
            CancelButton = cancel;
            Shown += delegate { _keyword.Focus(); };
            FormClosed += delegate { _service.Dispose(); };
            DesktopTheme.Apply(this);
            DesktopTheme.Primary(_search);
            DesktopTheme.Primary(_add);
            // Runs after the theme is applied and replaces the client size and most bounds set
            // above, so the earlier SetBounds values act only as a starting layout.
            ApplyModernLayout(cancel);
            DesktopTheme.ApplyDialogChrome(this, "添加自选", true);
        }

        private void ApplyModernLayout(Button cancel)
        {
            // Positions match the cards drawn in OnPaintBackground: the keyword box at (52,181)
            // sits inside the inset card at (38,174,408,42), and the list at y=299 starts just
            // under the divider drawn at y=296.
            ClientSize = new Size(600, 550);
            _keyword.SetBounds(52, 181, 380, 28);
            _keyword.Font = new Font("Microsoft YaHei UI", 11f);
            _keyword.BorderStyle = BorderStyle.None;
            _keyword.BackColor = DesktopTheme.Surface;
            _keyword.ForeColor = DesktopTheme.Ink;
            _search.SetBounds(458, 177, 103, 36);
            _tip.SetBounds(39, 220, 510, 20);
            _tip.ForeColor = DesktopTheme.Secondary;
            _tip.BackColor = DesktopTheme.Surface;
            _results.SetBounds(34, 299, 532, 178);
            _results.BorderStyle = BorderStyle.None;
            _results.BackColor = DesktopTheme.Surface;
            _results.ForeColor = DesktopTheme.Ink;
            // The header is hidden because the column titles are painted in OnPaintBackground;
            // with the list at x=34 and widths 115 and 280, columns start near x=34, 149 and 429,
            // close to the painted labels at 40, 155 and 435.
            _results.HeaderStyle = ColumnHeaderStyle.None;
            _results.Font = new Font("Microsoft YaHei UI", 9.5f);
            _results.OwnerDraw = true;
            // With OwnerDraw on, headers must still be drawn by some handler, so the default
            // drawing is used.
            _results.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e) { e.DrawDefault = true; };
            _results.DrawSubItem += delegate(object sender, DrawListViewSubItemEventArgs e)
            {
                // Owner drawing bypasses the built-in selection highlight, so the selected row is
                // marked only by this background colour.
                using (SolidBrush background = new SolidBrush(e.Item.Selected ? DesktopTheme.PaleBlue : DesktopTheme.Surface))
                    e.Graphics.FillRectangle(background, e.Bounds);
                // Only the displayed text changes: the type code GP-A is shown as 股票, while the
                // item's Tag keeps the raw Type.
                string text = e.SubItem.Text == "GP-A" ? "股票" : e.SubItem.Text;
                // EndEllipsis trims text that is wider than its column instead of letting it run
                // into the next one.
                TextRenderer.DrawText(e.Graphics, text, _results.Font, e.Bounds, DesktopTheme.Ink,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            _results.Columns[0].Width = 115;
            _results.Columns[1].Width = 280;
            _results.Columns[2].Width = 110;
            // Bounds are relative to the list it is added to, placing the label roughly in the
            // middle of the 532×178 list.
            _emptyState.SetBounds(68, 60, 385, 82);
            _emptyState.Text = "⌕\r\n搜索名称或代码，快速加入桌面浮窗";
            _emptyState.TextAlign = ContentAlignment.MiddleCenter;
            _emptyState.ForeColor = DesktopTheme.Secondary;
            _emptyState.BackColor = DesktopTheme.Surface;
            _emptyState.Font = new Font("Microsoft YaHei UI", 10f);
            _results.Controls.Add(_emptyState);
            _emptyState.BringToFront();
            _add.SetBounds(378, 500, 86, 38);
            cancel.SetBounds(474, 500, 86, 38);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background, title, subtitle, cards and column labels are all painted here, and
            // the controls are drawn over them.
            DesktopTheme.DrawFrostedBackground(e.Graphics, ClientRectangle);
            using (Font title = new Font("Microsoft YaHei UI", 21f, FontStyle.Bold))
            using (Font subtitle = new Font("Microsoft YaHei UI", 10f)) {
                TextRenderer.DrawText(e.Graphics, "添加到自选", title, new Rectangle(26, 64, 300, 44),
                    DesktopTheme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
                TextRenderer.DrawText(e.Graphics, "搜索股票、ETF 或指数，选中后加入桌面浮窗。", subtitle, new Rectangle(28, 109, 540, 28),
                    DesktopTheme.Secondary, TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
            }
            // In order: the search card, the inset frame behind the keyword box, and the results
            // card.
            DesktopTheme.DrawCard(e.Graphics, new Rectangle(20, 160, 560, 87), 20);
            DesktopTheme.DrawCard(e.Graphics, new Rectangle(38, 174, 408, 42), 12);
            DesktopTheme.DrawCard(e.Graphics, new Rectangle(20, 258, 560, 231), 20);
            using (Font columnFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold))
            using (Pen linePen = new Pen(DesktopTheme.Border)) {
                TextRenderer.DrawText(e.Graphics, "代码", columnFont, new Rectangle(40, 272, 110, 23), DesktopTheme.Secondary,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
                TextRenderer.DrawText(e.Graphics, "名称", columnFont, new Rectangle(155, 272, 270, 23), DesktopTheme.Secondary,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
                TextRenderer.DrawText(e.Graphics, "类型", columnFont, new Rectangle(435, 272, 100, 23), DesktopTheme.Secondary,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
                e.Graphics.DrawLine(linePen, 34, 296, 566, 296);
            }
        }

        private async Task SearchAsync()
        {
            // Blank or whitespace-only input does nothing and leaves the current results and
            // messages in place.
            if (string.IsNullOrWhiteSpace(_keyword.Text) || !_search.Enabled) return;
            // The search button is disabled while a request is in flight, and the finally block
            // turns it back on even when the search throws. Enter in the keyword box is refused
            // while it is disabled too, so two searches never overlap.
            _search.Enabled = false;
            _tip.Text = "正在搜索…";
            _emptyState.Visible = true;
            _emptyState.Text = "正在搜索…";
            try
            {
                // Results are cleared only after this await succeeds, so a failed search leaves
                // the previous rows listed under the error text.
                List<SearchResult> rows = await _service.SearchAsync(_keyword.Text);
                // BeginUpdate and EndUpdate suppress repainting while the list is rebuilt row by
                // row.
                _results.BeginUpdate();
                _results.Items.Clear();
                foreach (SearchResult row in rows)
                {
                    ListViewItem item = new ListViewItem(row.Code);
                    item.SubItems.Add(row.Name);
                    item.SubItems.Add(row.Type);
                    // The Tag keeps the whole row so AcceptSelected can return Symbol, which no
                    // column displays.
                    item.Tag = row;
                    _results.Items.Add(item);
                }
                _results.EndUpdate();
                if (_results.Items.Count > 0)
                {
                    _emptyState.Visible = false;
                    // Preselecting the first match lets Add or a double-click accept it at once.
                    _results.Items[0].Selected = true;
                    _results.Items[0].Focused = true;
                    _tip.Text = "找到 " + _results.Items.Count + " 项；ETF 已支持。双击或点“添加”。";
                }
                else
                {
                    _emptyState.Text = "没有找到匹配项\r\n试试带市场的代码";
                    _emptyState.Visible = true;
                    _tip.Text = "没有找到，请尝试输入带市场的代码，例如 sh510300 / sz159915。";
                }
            }
            catch (Exception e)
            {
                _emptyState.Text = "暂时无法搜索，请稍后重试";
                _emptyState.Visible = true;
                // Any exception from the service lands here, and its message is shown to the user
                // in the tip line.
                _tip.Text = "搜索失败：" + e.Message;
            }
            finally
            {
                _search.Enabled = true;
            }
        }

        private void AcceptSelected()
        {
            // With nothing selected the dialog simply stays open.
            if (_results.SelectedItems.Count == 0) return;
            SearchResult row = _results.SelectedItems[0].Tag as SearchResult;
            // Items whose Tag is not a SearchResult are ignored rather than accepted.
            if (row == null) return;
            SelectedSymbol = row.Symbol;
            // Setting DialogResult on a modal form already ends ShowDialog; Close makes the close
            // explicit.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// One search match: Code, Name and Type fill the three list columns, and Symbol is the value
    /// handed back to the caller.
    /// </summary>
    public sealed class SearchResult
    {
        public string Symbol { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Joins the fields with two spaces, e.g. Code "510300", Name "X", Type "ETF" gives "510300
        /// X  ETF".
        /// </summary>
        public override string ToString() { return Code + "  " + Name + "  " + Type; }
    }
}
