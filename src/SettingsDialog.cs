/*
 * A modal Windows Forms dialog edits an AppSettings object. The constructor lays out
 * fixed-position controls and then calls ApplyCompactFields, which covers the three spinners and
 * the icon combo box with overlay controls and hides the originals. The dialog edits the passed
 * object directly. Icon choices are written to it as soon as they change (UpdateIconPreview and
 * ChooseCustomIcon), while the numbers, check boxes and colours are copied into it only by
 * SaveValues when OK is clicked. Each colour is kept as a "#RRGGBB" string in its button's Tag,
 * which every colour helper reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace AStockFloatWatch
{
    public sealed class SettingsDialog : BufferedDialog
    {
        private readonly NumericUpDown _refresh = new NumericUpDown();
        private readonly NumericUpDown _font = new NumericUpDown();
        private readonly NumericUpDown _opacity = new NumericUpDown();
        private readonly CheckBox _topMost = new CheckBox();
        private readonly CheckBox _sort = new CheckBox();
        private readonly CheckBox _topBar = new CheckBox();
        /// <summary>
        /// This swatch's Tag is preset and reset by the default-colour helpers, but it is never
        /// added to Controls and SaveValues does not read it.
        /// </summary>
        private readonly Button _stockNameColor = new ColorSwatchButton();
        private readonly Button _riseColor = new ColorSwatchButton();
        private readonly Button _fallColor = new ColorSwatchButton();
        private readonly Button _previewRiseColor = new ColorSwatchButton();
        private readonly Button _previewFallColor = new ColorSwatchButton();
        private readonly ComboBox _iconStyle = new ComboBox();
        private readonly Button _chooseIcon = new RoundedButton();
        private readonly Label _iconPath = new Label();
        /// <summary>
        /// This flag is true only while ChooseCustomIcon sets the combo to index 6 itself. It stops
        /// the SelectedIndexChanged handler from opening the file picker a second time.
        /// </summary>
        private bool _settingCustomIcon;
        private readonly PictureBox _iconPreview = new PictureBox();
        /// <summary>
        /// These overlays are created in ApplyCompactFields and read by SaveValues. They are null
        /// until that method runs.
        /// </summary>
        private SoftNumericField _refreshField;
        private SoftNumericField _fontField;
        private SoftNumericField _opacityField;
        public AppSettings Settings { get; private set; }

        public SettingsDialog(AppSettings current, Action openProfile = null)
        {
            Text = "设置 - 盯盘喵";
            Font = new Font("Microsoft YaHei UI", 10F);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 565);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Settings = current;
            AddLabel("刷新间隔（秒）", 18, 18);
            _refresh.SetBounds(190, 14, 190, 25);
            // The stored value is clamped to the spinner's 1..60 range first, because assigning an
            // out-of-range Value to a NumericUpDown throws.
            _refresh.Minimum = 1; _refresh.Maximum = 60; _refresh.Value = Math.Max(1, Math.Min(60, current.refreshSeconds));
            AddLabel("字体大小", 18, 52);
            _font.SetBounds(190, 48, 190, 25);
            _font.Minimum = 7; _font.Maximum = 18; _font.DecimalPlaces = 1; _font.Increment = 0.5M; _font.Value = (decimal)Math.Max(7, Math.Min(18, current.fontSize));
            AddLabel("背景透明度（%）", 18, 86);
            _opacity.SetBounds(190, 82, 190, 25);
            // The spinner shows transparency, not opacity. The stored opacity is clamped to 0..1
            // and inverted into percent. For example, backgroundOpacity 0.85 gives (1 - 0.85) *
            // 100 = 15, and SaveValues reverses this.
            _opacity.Minimum = 0; _opacity.Maximum = 100; _opacity.Value = Math.Max(0, Math.Min(100, (decimal)((1.0 - Math.Max(0, Math.Min(1, current.backgroundOpacity))) * 100)));
            _topMost.Text = "窗口总在最前"; _topMost.SetBounds(18, 119, 145, 25); _topMost.Checked = current.alwaysOnTop;
            // The sort box is hidden and always checked, and SaveValues writes sortByPct = true
            // regardless. The label added below stands in for it at the same row.
            _sort.Text = "按涨跌幅排序"; _sort.SetBounds(180, 119, 145, 25); _sort.Checked = true; _sort.Visible = false;
            _topBar.Text = "显示顶部状态栏"; _topBar.SetBounds(18, 148, 150, 25); _topBar.Checked = current.showTopBar;
            Controls.AddRange(new Control[] { _refresh, _font, _opacity, _topMost, _sort, _topBar });
            Controls.Add(new Label { Text = "按涨跌幅从高到低排列", AutoSize = true, Location = new Point(180, 123) });
            Label colorTitle = new Label { Text = "行情配色", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(18, 182) };
            Button defaults = new RoundedButton { Text = "恢复默认颜色" }; defaults.SetBounds(385, 177, 110, 25);
            defaults.Click += delegate { RestoreDefaultColors(); };
            Controls.AddRange(new Control[] { colorTitle, defaults });
            AddLabel("股票名称 / 股价", 18, 208);
            Controls.Add(new Label { Text = "深棕色 · 清晰易读", AutoSize = true, Location = new Point(190, 211) });
            // The stock-name colour is fixed. SaveValues also writes this literal, so there is no
            // picker row for it.
            _stockNameColor.Tag = "#302821";
            AddColorRow("上涨 / 涨停", _riseColor, 238, current.riseColor, DesktopTheme.Rise);
            AddColorRow("下跌 / 跌停", _fallColor, 268, current.fallColor, DesktopTheme.Fall);
            AddColorRow("K线预览上涨", _previewRiseColor, 298, current.previewRiseColor, DesktopTheme.Rise);
            AddColorRow("K线预览下跌", _previewFallColor, 328, current.previewFallColor, DesktopTheme.Fall);
            Label iconTitle = new Label { Text = "软件图标", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(18, 363) };
            Controls.Add(iconTitle);
            _iconStyle.DropDownStyle = ComboBoxStyle.DropDownList;
            // The item order must match BrandIconFactory.Styles, because StyleIndex and
            // SelectedStyle convert between index and style name by position. Index 6 is "custom".
            _iconStyle.Items.AddRange(new object[] {
                BrandIconFactory.DisplayName("brand"), BrandIconFactory.DisplayName("wechat"), BrandIconFactory.DisplayName("qq"),
                BrandIconFactory.DisplayName("edge"), BrandIconFactory.DisplayName("chrome"), BrandIconFactory.DisplayName("folder"),
                BrandIconFactory.DisplayName("custom")
            });
            _iconStyle.SetBounds(190, 357, 185, 27);
            _iconStyle.SelectedIndex = StyleIndex(current.iconStyle);
            // Picking "custom" from the list opens the file picker. Every index change, including
            // the one made by code, refreshes the preview and writes iconStyle into Settings.
            _iconStyle.SelectedIndexChanged += delegate { if (_iconStyle.SelectedIndex == 6 && !_settingCustomIcon) ChooseCustomIcon(); UpdateIconPreview(); };
            Controls.Add(_iconStyle);
            _chooseIcon.Text = "选择本地图片"; _chooseIcon.SetBounds(385, 357, 110, 27);
            _chooseIcon.Click += delegate { ChooseCustomIcon(); };
            Controls.Add(_chooseIcon);
            _iconPreview.SizeMode = PictureBoxSizeMode.Zoom; _iconPreview.BackColor = DesktopTheme.Background; _iconPreview.BorderStyle = BorderStyle.FixedSingle;
            _iconPreview.SetBounds(24, 396, 64, 64); Controls.Add(_iconPreview);
            _iconPath.AutoEllipsis = true; _iconPath.ForeColor = Color.DimGray; _iconPath.SetBounds(102, 400, 390, 45);
            _iconPath.Text = "选择内置样式，或使用 PNG/JPG/ICO 图片作为图标。";
            Controls.Add(_iconPath);
            // The preview is built once here, because setting SelectedIndex above ran before the
            // handler was attached.
            UpdateIconPreview();
            Label tips = new Label { Text = "按住 F2 临时查看，松开隐藏；F12 切换固定显示。\r\n点击或悬停 mini 分时图可查看详情。", ForeColor = Color.DimGray, AutoSize = false, Location = new Point(18, 465), Size = new Size(480, 43) };
            Controls.Add(tips);
            Button restore = new RoundedButton { Text = "恢复默认设置" }; restore.SetBounds(18, 515, 110, 29);
            restore.Click += delegate { RestoreDefaultSettings(); };
            Button ok = new RoundedButton { Text = "确定", DialogResult = DialogResult.OK }; ok.SetBounds(345, 515, 75, 29);
            // The OK button carries DialogResult.OK, so this handler fills Settings before the
            // modal dialog returns. Cancel skips it, but icon changes already made stay on
            // Settings.
            ok.Click += delegate { SaveValues(); };
            Button cancel = new RoundedButton { Text = "取消", DialogResult = DialogResult.Cancel }; cancel.SetBounds(430, 515, 75, 29);
            Controls.AddRange(new Control[] { restore, ok, cancel });
            if (openProfile != null)
            {
                RoundedButton profileButton = new RoundedButton { Text = "用户设置" };
                profileButton.SetBounds(143, 515, 110, 29);
                profileButton.Click += delegate { openProfile(); };
                Controls.Add(profileButton);
            }
            AcceptButton = ok; CancelButton = cancel;
            DesktopTheme.Apply(this); DesktopTheme.Primary(ok);
            // After the theme is applied, labels are made transparent so the background painted in
            // OnPaintBackground shows through them.
            foreach (Control child in Controls) { Label label = child as Label; if (label != null) label.BackColor = Color.Transparent; }
            // This must run after every control has its final bounds, because the overlays copy
            // each hidden control's Location and Width.
            ApplyCompactFields();
            DesktopTheme.ApplyDialogChrome(this, "设置", false);
        }

        /// <summary>
        /// This replaces each spinner with a SoftNumericField and the combo box with a
        /// SoftSelectButton, each at the original's location. The originals stay in Controls but
        /// hidden, and remain the source of the values that SaveValues reads.
        /// </summary>
        private void ApplyCompactFields()
        {
            _refreshField = AddNumberField(_refresh);
            _fontField = AddNumberField(_font);
            _opacityField = AddNumberField(_opacity);
            SoftSelectButton styleField = new SoftSelectButton(_iconStyle)
            {
                Location = _iconStyle.Location,
                Size = new Size(_iconStyle.Width, 30),
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            _iconStyle.Visible = false;
            Controls.Add(styleField);
        }

        /// <summary>
        /// This moves controls into a taller 600x750 layout by vertical band, using each control's
        /// Top before it moves. For example, a spinner at Top 48 falls in the first band and moves
        /// to Left +24, Top 154. Controls above Top 14 and RoundedPanels are left where they are.
        /// It then hides some labels, restyles buttons by their text and builds its own overlay
        /// fields, replacing the _refreshField, _fontField and _opacityField references.
        /// </summary>
        private void ApplyModernLayout()
        {
            ClientSize = new Size(600, 750);
            foreach (Control c in Controls)
            {
                if (!(c is RoundedPanel) && c.Top >= 14)
                {
                    int y = c.Top;
                    if (y < 175) { c.Left += 24; c.Top += 106; }
                    else if (y < 351) { c.Left += 24; c.Top += 126; }
                    else if (y < 465) { c.Left += 24; c.Top += 151; }
                    else if (y < 510) { c.Left = 44; c.Top = 652; c.Width = 510; }
                    else { c.Top = 698; if (c.Left > 300) c.Left += 72; else c.Left = 38; }
                    NumericUpDown number = c as NumericUpDown;
                    if (number != null) number.Width = 220;
                    Button button = c as Button;
                    // Colour buttons are recognised by a Tag string starting with "#", which
                    // AddColorRow and SetButtonColor always store.
                    if (button != null && (button.Tag as string) != null && ((string)button.Tag).StartsWith("#", StringComparison.Ordinal))
                    {
                        button.Width = 260;
                        button.FlatAppearance.BorderSize = 0;
                    }
                }
            }
            _iconStyle.Width = 215; _iconStyle.Top = 544; _chooseIcon.Left = 460; _chooseIcon.Top = 544; _chooseIcon.Width = 108;
            _iconPath.Width = 430; _iconPath.Top = 574; _iconPreview.Top = 558; _iconPreview.BorderStyle = BorderStyle.None; _iconPreview.BackColor = DesktopTheme.PaleBlue;
            foreach (Control c in Controls)
            {
                Label label = c as Label;
                if (label != null)
                {
                    if (label.Text.StartsWith("颜色设置", StringComparison.Ordinal) || label.Text == "软件图标")
                        c.Visible = false;
                }
                if (c is Label && c.Text.StartsWith("按住 F2", StringComparison.Ordinal)) c.Visible = false;
                if (c is Label && c.Top >= 110 && c.Top < 645) c.BackColor = DesktopTheme.Surface;
                if (c is CheckBox) c.BackColor = DesktopTheme.Surface;
                if (c is Button && c.Text == "恢复默认颜色") { c.Left = 440; c.Width = 130; }
                if (c is Button && c.Text == "确定") { c.Left = 390; c.Width = 85; c.Height = 36; }
                if (c is Button && c.Text == "取消") { c.Left = 484; c.Width = 85; c.Height = 36; }
                if (c is Button && c.Text == "恢复默认设置") { c.Width = 140; c.Height = 36; }
            }
            AddSectionCard(88, 198, "基础显示");
            AddSectionCard(298, 194, "行情配色");
            AddSectionCard(504, 141, "图标与外观");
            _refreshField = AddNumberField(_refresh);
            _fontField = AddNumberField(_font);
            _opacityField = AddNumberField(_opacity);
            SoftSelectButton styleField = new SoftSelectButton(_iconStyle)
            {
                Location = _iconStyle.Location, Size = new Size(_iconStyle.Width, 30),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            _iconStyle.Visible = false;
            Controls.Add(styleField);
        }

        private SoftNumericField AddNumberField(NumericUpDown source)
        {
            SoftNumericField field = new SoftNumericField(source)
            {
                Location = source.Location,
                Size = new Size(source.Width, 30)
            };
            source.Visible = false;
            Controls.Add(field);
            return field;
        }

        /// <summary>
        /// This only adds a bold header label at (42, y + 14). BringToFront keeps it above any
        /// control at the same spot.
        /// </summary>
        private void AddSectionCard(int y, int height, string title)
        {
            Label header = new Label
            {
                Text = title,
                AutoSize = true,
                Location = new Point(42, y + 14),
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                ForeColor = DesktopTheme.ActionInk,
                BackColor = DesktopTheme.Surface
            };
            Controls.Add(header);
            header.BringToFront();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The three separator lines sit at fixed client y positions that match the compact
            // layout's section gaps.
            DesktopTheme.DrawFrostedBackground(e.Graphics, ClientRectangle);
            using (Pen pen = new Pen(DesktopTheme.Border))
            {
                e.Graphics.DrawLine(pen, 18, 222, ClientSize.Width - 18, 222);
                e.Graphics.DrawLine(pen, 18, 402, ClientSize.Width - 18, 402);
                e.Graphics.DrawLine(pen, 18, 511, ClientSize.Width - 18, 511);
            }
        }
        /// <summary>
        /// An unknown or null style name falls back to index 0, the first style.
        /// </summary>
        private int StyleIndex(string style) { int i = Array.IndexOf(BrandIconFactory.Styles, style); return i < 0 ? 0 : i; }
        /// <summary>
        /// An index of -1 or beyond the Styles array maps to "brand".
        /// </summary>
        private string SelectedStyle() { return _iconStyle.SelectedIndex >= 0 && _iconStyle.SelectedIndex < BrandIconFactory.Styles.Length ? BrandIconFactory.Styles[_iconStyle.SelectedIndex] : "brand"; }
        private void ChooseCustomIcon()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "选择软件图标", Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.ico|所有文件|*.*", CheckFileExists = true, Multiselect = false })
            {
                // An existing path is preselected only if the file still exists. Otherwise the
                // picker opens at its default location.
                if (!String.IsNullOrWhiteSpace(Settings.customIconPath) && File.Exists(Settings.customIconPath)) dialog.FileName = Settings.customIconPath;
                // On cancel, nothing changes. If the user reached this through the combo box, the
                // index stays at "custom", and with no path the preview text reports that no image
                // was chosen.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Settings.customIconPath = dialog.FileName;
                // Setting index 6 raises SelectedIndexChanged, which refreshes the preview; the flag
                // keeps it from asking for the image again. When the index was already 6, the
                // explicit refresh below is the one that applies.
                _settingCustomIcon = true; _iconStyle.SelectedIndex = 6; _settingCustomIcon = false;
                UpdateIconPreview();
            }
        }
        private void UpdateIconPreview()
        {
            // This writes to the live Settings so that CreatePreview renders the current choice.
            // The style therefore changes on Settings even if the dialog is later cancelled.
            Settings.iconStyle = SelectedStyle();
            Bitmap preview = BrandIconFactory.CreatePreview(Settings, 64);
            Image old = _iconPreview.Image;
            _iconPreview.Image = preview;
            // The old image is disposed only after the new one is assigned, so the PictureBox
            // never points at a disposed image.
            if (old != null) old.Dispose();
            _iconPath.Text = Settings.iconStyle == "custom" ? (String.IsNullOrWhiteSpace(Settings.customIconPath) ? "尚未选择本地图片，将使用默认喵字图标。" : Settings.customIconPath) : "当前样式：" + BrandIconFactory.DisplayName(Settings.iconStyle);
        }
        private void AddLabel(string text, int x, int y) { Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(x, y + 3) }); }
        private void AddColorRow(string text, Button button, int y, string configured, Color fallback)
        {
            // The stored colour is parsed and then re-serialised, so Tag always holds "#RRGGBB".
            // For example, "red" becomes "#FF0000", and unparseable text becomes the fallback's
            // hex. The button is placed 4 px above the label's y so the two line up.
            AddLabel(text, 18, y); button.Text = "选择"; button.SetBounds(190, y - 4, 150, 25); button.Tag = ColorToHex(ParseColor(configured, fallback)); ApplyButtonColor(button);
            button.Click += delegate { ChooseColor(button); }; Controls.Add(button);
        }
        private void RestoreDefaultSettings()
        {
            AppSettings defaults = new AppSettings();
            // Only the hidden spinners and boxes are set. The overlay fields are left to show
            // these values, and SaveValues later reads the spinners.
            _refresh.Value = defaults.refreshSeconds; _font.Value = (decimal)defaults.fontSize;
            _opacity.Value = (decimal)((1.0 - defaults.backgroundOpacity) * 100);
            _topMost.Checked = defaults.alwaysOnTop; _sort.Checked = defaults.sortByPct; _topBar.Checked = defaults.showTopBar;
            // Setting index 0 raises SelectedIndexChanged only when the index actually changes.
            // The explicit UpdateIconPreview below covers the case where it was already 0.
            _iconStyle.SelectedIndex = 0; Settings.customIconPath = "";
            ApplyDefaultColors(defaults);
            UpdateIconPreview();
        }
        private void RestoreDefaultColors() { ApplyDefaultColors(new AppSettings()); }
        private void ApplyDefaultColors(AppSettings defaults)
        {
            SetButtonColor(_stockNameColor, defaults.stockNameColor);
            SetButtonColor(_riseColor, defaults.riseColor);
            SetButtonColor(_fallColor, defaults.fallColor);
            SetButtonColor(_previewRiseColor, defaults.previewRiseColor);
            SetButtonColor(_previewFallColor, defaults.previewFallColor);
        }
        private static void SetButtonColor(Button button, string value) { button.Tag = value; ApplyButtonColor(button); }
        private void ChooseColor(Button button)
        {
            // The picker starts from the button's current Tag, falling back to grey. The Tag is
            // replaced only when the user confirms.
            using (ColorDialog dialog = new ColorDialog()) { dialog.FullOpen = true; dialog.Color = ParseColor(Convert.ToString(button.Tag), Color.Gray); if (dialog.ShowDialog(this) == DialogResult.OK) { button.Tag = ColorToHex(dialog.Color); ApplyButtonColor(button); } }
        }
        private static void ApplyButtonColor(Button button)
        {
            Color c = ParseColor(Convert.ToString(button.Tag), Color.Gray);
            ColorSwatchButton swatch = button as ColorSwatchButton;
            // Swatch buttons draw the colour themselves and keep the surface background. Plain
            // buttons are filled with the colour instead, with white text when brightness is below
            // 0.66 and black text otherwise.
            if (swatch != null) { swatch.SwatchColor = c; swatch.BackColor = DesktopTheme.Surface; swatch.Invalidate(); return; }
            button.BackColor = c; button.ForeColor = button.BackColor.GetBrightness() < 0.66f ? Color.White : Color.Black; button.FlatStyle = FlatStyle.Flat;
        }
        /// <summary>
        /// ColorTranslator.FromHtml throws on malformed text, so any parse error returns the
        /// fallback, as empty or whitespace input does.
        /// </summary>
        private static Color ParseColor(string value, Color fallback) { try { return String.IsNullOrWhiteSpace(value) ? fallback : ColorTranslator.FromHtml(value); } catch { return fallback; } }
        /// <summary>
        /// Alpha is dropped, so only the RGB channels survive.
        /// </summary>
        private static string ColorToHex(Color color) { return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2"); }
        private void SaveValues()
        {
            // The overlay fields are committed before their source spinners are read below.
            _refreshField.Commit();
            _fontField.Commit();
            _opacityField.Commit();
            Settings.refreshSeconds = (int)_refresh.Value; Settings.fontSize = (float)_font.Value;
            // This inverts the transparency percent back into opacity. For example, 15 gives 1 -
            // 0.15 = 0.85.
            Settings.backgroundOpacity = 1.0 - ((double)_opacity.Value / 100.0);
            Settings.alwaysOnTop = _topMost.Checked;
            Settings.sortByPct = true;
            Settings.showTopBar = _topBar.Checked;
            Settings.stockNameColor = "#302821";
            Settings.riseColor = Convert.ToString(_riseColor.Tag); Settings.fallColor = Convert.ToString(_fallColor.Tag);
            Settings.previewRiseColor = Convert.ToString(_previewRiseColor.Tag); Settings.previewFallColor = Convert.ToString(_previewFallColor.Tag);
            Settings.iconStyle = SelectedStyle();
        }
        /// <summary>
        /// The last preview bitmap is owned by this dialog and is released with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && _iconPreview.Image != null) _iconPreview.Image.Dispose(); base.Dispose(disposing); }
    }
}
