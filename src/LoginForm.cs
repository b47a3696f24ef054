/*
 * Shows a borderless sign-in window in which a user signs in by phone number with either a
 * password or a six-digit SMS code, and can set or reset a password on the SMS path. The
 * constructor builds and wires the controls. Mode switches, message changes and DPI changes all
 * end in LayoutLogin, which places controls in 96-DPI units scaled by S and then resizes the
 * window to fit. SendCodeAsync and LoginAsync check the input, call the auth API, and share the
 * countdown and message label through SetBusy, UpdateSendButton and ShowInfo. The card and field
 * panels paint their backgrounds by copying the matching slice of one cached city image from the
 * form, so they blend into the window behind them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    /// <summary>
    /// Session is assigned only by LoginAsync after an API login call returns; the close button and
    /// Escape close with DialogResult.Cancel instead of OK.
    /// </summary>
    public sealed class LoginForm : Form
    {
        private readonly AuthApiClient _api;
        /// <summary>
        /// Supplies the deviceId sent with both kinds of login request.
        /// </summary>
        private readonly AuthLocalState _state;
        private readonly TextBox _phoneBox = new TextBox();
        private readonly TextBox _codeBox = new TextBox();
        /// <summary>
        /// MaxLength 128 matches the upper bound checked by ValidPassword.
        /// </summary>
        private readonly TextBox _newPassword = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 };
        private readonly TextBox _confirmPassword = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 };
        private readonly LoginSceneButton _sendButton = new LoginSceneButton();
        private readonly LoginSceneButton _loginButton = new LoginSceneButton();
        private readonly LoginSceneButton _closeButton = new LoginSceneButton();
        private readonly RadioButton _passwordMode = new LoginSceneTab { Text = "密码登录", Checked = true };
        private readonly RadioButton _smsMode = new LoginSceneTab { Text = "短信登录 / 注册" };
        private readonly Label _phoneLabel = new Label { Text = "手机号" };
        private readonly Label _credentialLabel = new Label();
        private readonly Label _newLabel = new Label();
        private readonly Label _confirmLabel = new Label { Text = "确认密码" };
        private readonly Label _messageLabel = new Label();
        private readonly LinkLabel _resetLink = new LinkLabel { Text = "忘记密码 / 首次设置" };
        private readonly LinkLabel _passwordOptionsLink = new LinkLabel();
        private readonly LoginScenePanel _card = new LoginScenePanel();
        /// <summary>
        /// The hosts are assigned by AddField in the constructor, and LayoutLogin returns early
        /// while _phoneHost is still null.
        /// </summary>
        private readonly LoginSceneField _phoneHost;
        private readonly LoginSceneField _codeHost;
        private readonly LoginSceneField _newHost;
        private readonly LoginSceneField _confirmHost;
        /// <summary>
        /// Holds a separate Bitmap copy, so the image loaded from the file can be disposed at the
        /// end of its using block; it stays null when the asset is missing or fails to load.
        /// </summary>
        private readonly System.Drawing.Image _cityImage;
        /// <summary>
        /// Holds the composed background at the current ClientSize; PaintCitySlice rebuilds it
        /// whenever that size changes.
        /// </summary>
        private System.Drawing.Bitmap _sceneBackground;
        private readonly System.Windows.Forms.Timer _countdownTimer = new System.Windows.Forms.Timer();
        private bool _dragging;
        /// <summary>
        /// Reset mode is set by the reset link and cleared whenever the SMS tab's checked state
        /// changes; while it is set, it overrides the other texts and forces the password fields to
        /// show.
        /// </summary>
        private bool _resetPassword;
        private bool _showPasswordFields;
        /// <summary>
        /// Makes a nested LayoutLogin call return at once while a layout pass is running.
        /// </summary>
        private bool _layoutRunning;
        /// <summary>
        /// Cursor position minus the window's top-left corner, captured on mouse down.
        /// </summary>
        private Point _dragOffset;
        /// <summary>
        /// Seconds left before another code may be requested; zero or less means the send button is
        /// enabled.
        /// </summary>
        private int _countdown;

        public AuthSessionResponse Session { get; private set; }

        public LoginForm(AuthApiClient api, AuthLocalState state)
        {
            _api = api; _state = state;
            var imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "market-city-hero.png");
            if (File.Exists(imagePath)) {
                try {
                    using (var image = Image.FromFile(imagePath))
                        _cityImage = new Bitmap(image);
                } catch { }
            }
            Text = "登录盯盘喵";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Microsoft YaHei UI", 9.5F);
            BackColor = Color.FromArgb(24, 43, 40);
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            _card.BackColor = Color.FromArgb(17, 35, 46);
            Controls.Add(_card);

            // Close control
            _closeButton.Text = "×"; _closeButton.FillColor = Color.Transparent;
            _closeButton.BorderColor = Color.Transparent; _closeButton.ForeColor = Color.FromArgb(231, 239, 241); _closeButton.CornerRadius = 7;
            _closeButton.AccessibleName = "关闭登录窗口";
            _closeButton.TabStop = false;
            // Together with CancelButton, Escape or a click closes the form with
            // DialogResult.Cancel.
            _closeButton.DialogResult = DialogResult.Cancel;
            _closeButton.Click += (s, e) => Close();
            Controls.Add(_closeButton); CancelButton = _closeButton;

            // Login/register switch.
            foreach (var tab in new RadioButton[] { _passwordMode, _smsMode }) {
                tab.Font = new Font(Font.FontFamily, 9.5F, FontStyle.Bold); _card.Controls.Add(tab);
            }

            foreach (var label in new Label[] { _phoneLabel, _credentialLabel, _newLabel, _confirmLabel }) {
                label.AutoSize = false;
                label.ForeColor = Color.FromArgb(227, 237, 240); label.BackColor = Color.Transparent; _card.Controls.Add(label);
            }
            _phoneBox.MaxLength = 11;
            _phoneBox.AccessibleName = "手机号";
            _codeBox.AccessibleName = "密码或短信验证码";
            _newPassword.AccessibleName = "新密码";
            _confirmPassword.AccessibleName = "确认密码";
            _phoneHost = AddField(_phoneBox); _codeHost = AddField(_codeBox);
            _newHost = AddField(_newPassword); _confirmHost = AddField(_confirmPassword);
            foreach (var link in new LinkLabel[] { _resetLink, _passwordOptionsLink }) {
                link.AutoSize = false;
                link.BackColor = Color.Transparent; link.LinkColor = Color.FromArgb(198, 227, 234); link.ActiveLinkColor = Color.White;
                link.LinkBehavior = LinkBehavior.HoverUnderline; _card.Controls.Add(link);
            }

            _sendButton.Text = "获取验证码"; _sendButton.Font = new Font(Font.FontFamily, 9F);
            _sendButton.FillColor = Color.FromArgb(160, 46, 79, 92);
            _sendButton.ForeColor = Color.FromArgb(242, 248, 248);
            _sendButton.BorderColor = Color.FromArgb(135, 133, 165, 172);
            _sendButton.Click += async (s, e) => await SendCodeAsync();
            _card.Controls.Add(_sendButton);
            _loginButton.FillColor = Color.FromArgb(215, 43, 83, 97);
            _loginButton.BorderColor = Color.FromArgb(175, 141, 177, 186);
            _loginButton.ForeColor = Color.FromArgb(249, 252, 251);
            _loginButton.Font = new Font(Font.FontFamily, 10F, FontStyle.Bold);
            _loginButton.Click += async (s, e) => await LoginAsync();
            _card.Controls.Add(_loginButton); AcceptButton = _loginButton;
            _messageLabel.ForeColor = Color.FromArgb(255, 209, 185); _messageLabel.BackColor = Color.Transparent;
            _messageLabel.TextAlign = ContentAlignment.TopLeft; _messageLabel.Visible = false; _messageLabel.AutoEllipsis = false; _card.Controls.Add(_messageLabel);
            // Both links get TabIndex 5, and only one of them is visible in any mode.
            _passwordMode.TabIndex = 0; _smsMode.TabIndex = 1; _phoneHost.TabIndex = 2; _codeHost.TabIndex = 3;
            _sendButton.TabIndex = 4; _resetLink.TabIndex = 5; _passwordOptionsLink.TabIndex = 5; _newHost.TabIndex = 6;
            _confirmHost.TabIndex = 7; _loginButton.TabIndex = 8;

            _countdownTimer.Interval = 1000;
            // Each tick counts down one second; UpdateSendButton stops the timer once the count
            // reaches zero.
            _countdownTimer.Tick += (s, e) => { _countdown--; UpdateSendButton(); };

            _phoneBox.KeyPress += DigitsOnly;
            // The digit filter applies to the shared code box only in SMS mode, so passwords
            // accept any character.
            _codeBox.KeyPress += (s, e) => { if (_smsMode.Checked) DigitsOnly(s, e); };
            // Checking one tab unchecks the other, so this handler runs on a switch in either
            // direction and resets the flags and typed secrets each time.
            _smsMode.CheckedChanged += (s, e) => {
                _resetPassword = false; _showPasswordFields = false; _codeBox.Clear(); _newPassword.Clear(); _confirmPassword.Clear(); _messageLabel.Text = "";
                ApplyMode();
            };
            // Checked is set first because that may raise CheckedChanged, which clears both flags;
            // setting the flags afterwards lets them survive.
            _resetLink.LinkClicked += (s, e) => { _smsMode.Checked = true; _resetPassword = true; _showPasswordFields = true; ApplyMode(); _phoneBox.Focus(); };
            _passwordOptionsLink.LinkClicked += (s, e) => {
                _showPasswordFields = !_showPasswordFields;
                // Hidden password fields are cleared because LoginAsync sends any non-empty new
                // password even when the fields are not shown.
                if (!_showPasswordFields) { _newPassword.Clear(); _confirmPassword.Clear(); }
                LayoutLogin();
            };
            foreach (Control zone in new Control[] { this, _card }) {
                // The window can be dragged by its background or the card. For example, with Left
                // 100 and a press at screen x 130, the offset is 30, so moving the cursor to x 200
                // sets Left to 170.
                zone.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _dragging = true; _dragOffset = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top); } };
                zone.MouseMove += (s, e) => { if (_dragging) Location = new Point(Cursor.Position.X - _dragOffset.X, Cursor.Position.Y - _dragOffset.Y); };
                zone.MouseUp += (s, e) => _dragging = false;
            }
            // DpiChanged and DeviceDpi are reached by reflection, so a runtime without them (Mono)
            // still runs this form at 96 DPI with no event.
            var dpiChanged = typeof(Form).GetEvent("DpiChanged");
            if (dpiChanged != null) dpiChanged.AddEventHandler(this, Delegate.CreateDelegate(dpiChanged.EventHandlerType, this, typeof(LoginForm).GetMethod(nameof(OnDpiChanged), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)));
            ApplyMode();
        }
        /// <summary>
        /// Converts 96-DPI units to pixels using DeviceDpi/96, with the factor never below 1. For
        /// example, at 144 DPI S(38) gives 57; at 120 DPI S(22) is 27.5, which Math.Round rounds to
        /// even, giving 28.
        /// </summary>
        private int S(int value)
        {
            return (int)Math.Round(value * Math.Max(1F, (DeviceDpiProperty == null ? 96 : (int)DeviceDpiProperty.GetValue(this)) / 96F));
        }
        private static readonly System.Reflection.PropertyInfo DeviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");
        private void OnDpiChanged(object sender, EventArgs e) { LayoutLogin(); UpdateWindowShape(); }
        /// <summary>
        /// Takes its coordinates in 96-DPI units relative to the parent and scales all four values.
        /// </summary>
        private void Place(Control c, int x, int y, int w, int h)
        {
            c.SetBounds(S(x), S(y), S(w), S(h));
        }
        /// <summary>
        /// Wraps a borderless TextBox in a rounded host panel. The box's BackColor copies the
        /// host's FillColor, so it merges into the painted fill. Enter and Leave invalidate the
        /// host so its outline can redraw for focus. LayoutLogin later sets the box's inset bounds.
        /// </summary>
        private LoginSceneField AddField(TextBox box)
        {
            var host = new LoginSceneField { CornerRadius = 10 };
            box.AutoSize = false; box.BorderStyle = BorderStyle.None; box.BackColor = host.FillColor;
            box.ForeColor = Color.FromArgb(246, 250, 250); box.Font = new Font(Font.FontFamily, 11F);
            box.TabIndex = 0; box.Enter += (s, e) => host.Invalidate(); box.Leave += (s, e) => host.Invalidate();
            host.Controls.Add(box); _card.Controls.Add(host);
            return host;
        }

        /// <summary>
        /// Updates the mode-dependent texts and colors and then lays the form out again. Reset mode
        /// takes precedence for the SMS tab caption, the new-password label and the login button
        /// text.
        /// </summary>
        private void ApplyMode()
        {
            bool sms = _smsMode.Checked;
            _credentialLabel.Text = sms ? "短信验证码" : "密码";
            // In SMS mode the code box shows plain text and accepts six characters, which matches
            // the six-digit check in LoginAsync.
            _codeBox.UseSystemPasswordChar = !sms; _codeBox.MaxLength = sms ? 6 : 128;
            _newLabel.Text = _resetPassword ? "新密码（10–128 个字符）" : "设置密码（可选，10–128 个字符）";
            _smsMode.Text = _resetPassword ? "重置密码" : "短信登录 / 注册";
            _loginButton.Text = _resetPassword ? "验证并重置密码" : sms ? "验证并登录" : "登录";
            _passwordMode.BackColor = Color.FromArgb(17, 35, 46);
            _passwordMode.ForeColor = sms ? Color.FromArgb(197, 215, 221) : Color.White;
            _smsMode.BackColor = Color.FromArgb(17, 35, 46);
            _smsMode.ForeColor = sms ? Color.White : Color.FromArgb(197, 215, 221);
            LayoutLogin();
        }

        private void LayoutLogin()
        {
            // Returns early when a pass is already running, and before AddField has created the
            // hosts.
            if (_layoutRunning || _phoneHost == null)
                return;
            _layoutRunning = true;
            SuspendLayout();
            _card.SuspendLayout();
            try {
                bool sms = _smsMode.Checked;
                // The new-password rows appear only in SMS mode, and then only when the user asked
                // for them or reset mode is on.
                bool showDetails = sms && (_showPasswordFields || _resetPassword);
                Place(_card, 0, 0, 384, 310);
                Place(_closeButton, 354, 6, 22, 22); _closeButton.BringToFront();
                Place(_passwordMode, 20, 18, 156, 35); Place(_smsMode, 188, 18, 156, 35);
                Place(_phoneLabel, 20, 72, 344, 19); Place(_phoneHost, 20, 94, 344, 38);
                Place(_credentialLabel, 20, 145, 344, 19);
                // In SMS mode the code field narrows to 215 units, which leaves a 10-unit gap
                // before the send button at x 245.
                Place(_codeHost, 20, 167, sms ? 215 : 344, 38);
                Place(_sendButton, 245, 167, 119, 38); _sendButton.Visible = sms;
                // Both links share one slot: the reset link shows in password mode, the options
                // link shows in SMS mode outside reset mode, and neither shows during a reset.
                _resetLink.Visible = !sms; Place(_resetLink, 20, 216, 344, 23);
                _passwordOptionsLink.Visible = sms && !_resetPassword;
                _passwordOptionsLink.Text = showDetails ? "收起密码设置" : "设置登录密码（可选）";
                Place(_passwordOptionsLink, 20, 216, 344, 23);
                _newLabel.Visible = _newHost.Visible = _confirmLabel.Visible = _confirmHost.Visible = showDetails;
                // In reset mode the link row is hidden, so the password rows move up 26 units. For
                // example, the new-password label moves from 245 to 219 and the login button from
                // 394 to 368.
                int extra = _resetPassword ? -26 : 0;
                Place(_newLabel, 20, 245 + extra, 344, 19); Place(_newHost, 20, 267 + extra, 344, 38);
                Place(_confirmLabel, 20, 318 + extra, 344, 19); Place(_confirmHost, 20, 340 + extra, 344, 38);
                // The login button sits at 247 when the detail rows are hidden, at 394 when they
                // are shown, and at 368 in reset mode.
                int loginY = showDetails ? 394 + extra : 247;
                Place(_loginButton, 20, loginY, 344, 42);
                foreach (var field in new LoginSceneField[] { _phoneHost, _codeHost, _newHost, _confirmHost }) {
                    // Each text box is inset 12 units on each side and 7 from the top, and is 26
                    // units tall inside its 38-unit host.
                    field.Controls[0].SetBounds(S(12), S(7), field.Width - S(24), S(26));
                    field.CornerRadius = S(10);
                }
                _messageLabel.Visible = !string.IsNullOrWhiteSpace(_messageLabel.Text);
                // The height is the measured height of the text wrapped at 344 units, plus 3, but
                // never less than S(30).
                int messageHeight = _messageLabel.Visible ? Math.Max(S(30), TextRenderer.MeasureText(_messageLabel.Text, _messageLabel.Font, new Size(S(344), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + S(3)) : 0;
                // The message starts 54 units below the top of the 42-unit login button, which
                // leaves a 12-unit gap.
                _messageLabel.SetBounds(S(20), S(loginY + 54), S(344), messageHeight);
                // With no message, content ends 62 units below the button top, for example S(247 +
                // 62) = 309 pixels at 96 DPI; a visible message adds its height plus 9 units.
                int contentHeight = S(loginY + 62) + (_messageLabel.Visible ? messageHeight + S(9) : 0);
                Rectangle workingArea = Screen.FromControl(this).WorkingArea;
                _card.AutoScrollPosition = Point.Empty;
                _card.AutoScroll = true;
                _card.AutoScrollMinSize = new Size(0, contentHeight);
                // The card's height is capped to the screen's working area minus 24 units and the
                // card's top, but is never below S(180); content past the cap scrolls. For
                // example, 450 pixels of content in a 400-pixel area with the card at top 0 gives
                // a height of 376.
                _card.Height = Math.Min(contentHeight, Math.Max(S(180), workingArea.Height - S(24) - _card.Top));
                ClientSize = new Size(S(384), _card.Bottom);
                // Only a visible window is moved: if its bottom is within 8 units of the working
                // area's bottom, it moves up, but no higher than 8 units below the area's top.
                if (Visible && Bottom > workingArea.Bottom - S(8))
                    Top = Math.Max(workingArea.Top + S(8), workingArea.Bottom - Height - S(8));
                // The rounded window region depends on the new size, so it is rebuilt after every
                // pass.
                UpdateWindowShape();
                Invalidate();
            } finally {
                _card.ResumeLayout();
                ResumeLayout();
                _layoutRunning = false;
            }
        }
        /// <summary>
        /// Clips the window to a rounded rectangle of radius S(20). The old Region is disposed only
        /// after the new one is in place, and windows smaller than 20 pixels keep their current
        /// region.
        /// </summary>
        private void UpdateWindowShape()
        {
            if (Width < 20 || Height < 20) return;
            using (var path = RoundedPanel.RoundedShape(new Rectangle(0, 0, Width, Height), S(20))) {
                var previous = Region; Region = new Region(path); previous?.Dispose();
            }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            LayoutLogin();
            UpdateWindowShape();
        }
        /// <summary>
        /// At this point Visible is true, so the bottom-edge adjustment in LayoutLogin can take
        /// effect.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutLogin();
            UpdateWindowShape();
        }
        /// <summary>
        /// Replaces the plain BackColor fill with the cached scene at offset zero.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            PaintCitySlice(e.Graphics, ClientRectangle, Point.Empty);
        }

        /// <summary>
        /// Copies the region of the cached scene that lies under destination, with offset in the
        /// form's client coordinates. The form calls it with offset zero, and child panels call it
        /// through LoginSceneBackdrop with their own offset.
        /// </summary>
        internal void PaintCitySlice(Graphics target, Rectangle destination, Point offset)
        {
            if (ClientSize.Width < 1 || ClientSize.Height < 1)
                return;
            if (_sceneBackground == null || _sceneBackground.Size != ClientSize) {
                var background = new Bitmap(ClientSize.Width, ClientSize.Height);
                using (var buffer = Graphics.FromImage(background)) {
                    buffer.Clear(Color.FromArgb(24, 43, 40));
                    if (_cityImage != null) {
                        // Uses cover scaling: the larger ratio fills both dimensions and the
                        // overflow is centred. For example, a 1920×1080 image on a 384×310 form
                        // scales by about 0.287 to 551×310, drawn at x ≈ -83.5.
                        float scale = Math.Max(Width / (float)_cityImage.Width, Height / (float)_cityImage.Height);
                        float width = _cityImage.Width * scale;
                        float height = _cityImage.Height * scale;
                        buffer.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        buffer.DrawImage(_cityImage, (Width - width) / 2F, (Height - height) / 2F, width, height);
                    }
                    // A vertical gradient between two semi-transparent dark colors darkens the
                    // image so the text stays readable.
                    using (var wash = new LinearGradientBrush(ClientRectangle, Color.FromArgb(153, 8, 25, 37), Color.FromArgb(178, 8, 24, 33), 90F))
                        buffer.FillRectangle(wash, ClientRectangle);
                }
                // The new bitmap is stored before the old one is disposed.
                var previous = _sceneBackground; _sceneBackground = background; previous?.Dispose();
            }
            // The source rectangle has the same size as the destination, shifted by offset, in
            // pixel units.
            target.DrawImage(_sceneBackground, destination, new Rectangle(offset, destination.Size), GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Control characters such as backspace pass through; KeyPress does not filter pasted text,
        /// so Digits filters the text again before use.
        /// </summary>
        private static void DigitsOnly(object sender, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
        }

        private async Task SendCodeAsync()
        {
            // Non-digits such as spaces or dashes are stripped, so only the count of digits has to
            // be exactly 11.
            var phone = Digits(_phoneBox.Text);
            if (phone.Length != 11) { ShowError("请输入正确的11位手机号。"); _phoneBox.Focus(); return; }
            SetBusy(true, "正在发送验证码...");
            try {
                var response = await _api.SendCodeAsync(phone);
                // The form may have been closed during the await, so no controls are touched after
                // that.
                if (IsDisposed || Disposing) return;
                // The countdown is at least 1, which keeps the button locked for at least one tick
                // even when the server returns zero. The normalized number is written back into
                // the box.
                _phoneBox.Text = phone; _countdown = Math.Max(1, response.retryAfterSeconds); _countdownTimer.Start(); UpdateSendButton();
                // When the response carries developmentCode, it is put straight into the code box.
                if (!string.IsNullOrWhiteSpace(response.developmentCode)) { _codeBox.Text = response.developmentCode; ShowInfo("开发测试验证码已自动填写。", DesktopTheme.Fall); }
                else ShowInfo("验证码已发送，请查看手机短信。", DesktopTheme.Fall);
                _codeBox.Focus();
            } catch (AuthApiException ex) {
                if (IsDisposed || Disposing) return;
                // A positive retry delay on an API error starts the same countdown as a successful
                // send.
                if (ex.RetryAfterSeconds.HasValue && ex.RetryAfterSeconds.Value > 0) { _countdown = ex.RetryAfterSeconds.Value; _countdownTimer.Start(); UpdateSendButton(); }
                ShowError(ex.Message);
            } catch (Exception) { ShowError("无法连接认证服务器，请检查网络或联系管理员。"); }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// Checks the phone number and credential locally, then calls the SMS or password login. On
        /// success it stores the Session, clears the secret fields and closes with OK; on failure
        /// it shows the error and leaves the form open.
        /// </summary>
        private async Task LoginAsync()
        {
            var phone = Digits(_phoneBox.Text);
            bool sms = _smsMode.Checked;
            // SMS codes are filtered to digits; passwords are used exactly as typed.
            var credential = sms ? Digits(_codeBox.Text) : _codeBox.Text;
            if (phone.Length != 11) { ShowError("请输入正确的11位手机号。"); return; }
            if (sms && credential.Length != 6) { ShowError("请输入6位短信验证码。"); return; }
            var newPassword = _newPassword.Text;
            if (!sms && !ValidPassword(credential)) { ShowError("请输入10至128个字符的密码，或使用短信验证。"); return; }
            // In SMS mode a new password is checked whenever reset mode is on or either password
            // box has text; it must then be valid and match the confirmation. For example, typing
            // only the confirmation fails because the empty new password is not valid.
            if (sms && ((newPassword.Length > 0 || _resetPassword || _confirmPassword.Text.Length > 0) && (!ValidPassword(newPassword) || newPassword != _confirmPassword.Text))) { ShowError("新密码须为10至128个字符，且两次输入一致。"); return; }
            SetBusy(true, "正在验证登录...");
            try {
                // An empty new password is sent as null.
                var response = sms
                    ? await _api.LoginAsync(phone, credential, _state.deviceId, newPassword.Length == 0 ? null : newPassword)
                    : await _api.PasswordLoginAsync(phone, credential, _state.deviceId);
                Session = response;
                if (IsDisposed || Disposing) return;
                _codeBox.Clear(); _newPassword.Clear(); _confirmPassword.Clear();
                DialogResult = DialogResult.OK;
                Close();
            } catch (AuthApiException ex) {
                if (IsDisposed || Disposing) return;
                ShowError(ex.Message);
            } catch (Exception) { ShowError("认证服务器连接失败，软件不允许离线使用。"); }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// Disables every input while a request runs. When the request ends, the send button
        /// follows the countdown instead of simply being re-enabled. A null message leaves the
        /// current text in place.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            if (IsDisposed || Disposing) return;
            _passwordMode.Enabled = _smsMode.Enabled = _phoneBox.Enabled = _codeBox.Enabled = _newPassword.Enabled = _confirmPassword.Enabled = _resetLink.Enabled = _passwordOptionsLink.Enabled = _loginButton.Enabled = !busy;
            if (!busy) UpdateSendButton(); else _sendButton.Enabled = false;
            if (!string.IsNullOrEmpty(message)) ShowInfo(message, DesktopTheme.Secondary);
        }

        /// <summary>
        /// A count of zero or less stops the timer, resets the count to 0 and restores the button;
        /// otherwise the button shows the remaining seconds and stays disabled.
        /// </summary>
        private void UpdateSendButton()
        {
            if (_countdown <= 0) { _countdownTimer.Stop(); _countdown = 0; _sendButton.Text = "获取验证码"; _sendButton.Enabled = true; return; }
            _sendButton.Text = _countdown + " 秒后重试"; _sendButton.Enabled = false;
        }

        private void ShowError(string message) { ShowInfo(message, DesktopTheme.Rise); }

        /// <summary>
        /// Maps the theme colors to label colors: DesktopTheme.Rise gives the error tone,
        /// DesktopTheme.Fall the success tone, and any other color a neutral tone. The form is laid
        /// out again because the message height changes the window height.
        /// </summary>
        private void ShowInfo(string message, Color color)
        {
            if (IsDisposed || Disposing) return;
            _messageLabel.ForeColor = color == DesktopTheme.Rise ? Color.FromArgb(255, 209, 185) : color == DesktopTheme.Fall ? Color.FromArgb(185, 237, 212) : Color.FromArgb(230, 239, 241);
            _messageLabel.Text = message;
            _messageLabel.Visible = !string.IsNullOrWhiteSpace(message);
            LayoutLogin();
        }
        private static string Digits(string value) { return new string((value ?? "").Where(char.IsDigit).ToArray()); }
        /// <summary>
        /// Requires 10 to 128 characters that are not all whitespace, so ten spaces fail.
        /// </summary>
        private static bool ValidPassword(string value) { return value.Length >= 10 && value.Length <= 128 && !string.IsNullOrWhiteSpace(value); }
        protected override void Dispose(bool disposing)
        {
            // Disposes the countdown timer, the loaded image and the cached scene along with the
            // form.
            if (disposing) { _countdownTimer.Dispose(); _cityImage?.Dispose(); _sceneBackground?.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Lets a nested control paint the slice of the form's scene that lies under it, so it appears
    /// transparent over the city image.
    /// </summary>
    internal static class LoginSceneBackdrop
    {
        internal static void Paint(Control control, Graphics graphics)
        {
            var form = control.FindForm() as LoginForm;
            // A control that is not inside a LoginForm is filled with a flat color instead.
            if (form == null) {
                graphics.Clear(Color.FromArgb(16, 36, 48));
                return;
            }
            var offset = Point.Empty;
            Control current = control;
            // Adds each Location up the parent chain to get form client coordinates. For example,
            // a field at (20, 94) inside a card at (0, 0) gets offset (20, 94) at 96 DPI.
            while (current != null && current != form) {
                offset.Offset(current.Location);
                current = current.Parent;
            }
            form.PaintCitySlice(graphics, control.ClientRectangle, offset);
        }
    }

    internal sealed class LoginScenePanel : Panel
    {
        internal LoginScenePanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.FromArgb(17, 35, 46);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            LoginSceneBackdrop.Paint(this, e.Graphics);
        }
    }

    internal sealed class LoginSceneField : Panel
    {
        internal int CornerRadius { get; set; } = 10;
        /// <summary>
        /// AddField copies this color into each text box's BackColor so the box matches the painted
        /// fill.
        /// </summary>
        internal Color FillColor { get; } = Color.FromArgb(20, 43, 56);

        internal LoginSceneField()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(17, 35, 46);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            LoginSceneBackdrop.Paint(this, e.Graphics);
        }

        /// <summary>
        /// Repaints the backdrop and then fills a rounded path. The path is inset by one pixel so
        /// the outline stays inside the bounds, and the outline gets brighter and thicker while the
        /// inner box has focus.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            LoginSceneBackdrop.Paint(this, e.Graphics);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = RoundedPanel.RoundedShape(new Rectangle(0, 0, Width - 1, Height - 1), CornerRadius))
            using (var fill = new SolidBrush(FillColor))
            using (var outline = new Pen(ContainsFocus ? Color.FromArgb(190, 219, 227) : Color.FromArgb(124, 151, 162), ContainsFocus ? 1.7F : 1F)) {
                e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(outline, path);
            }
        }
    }

}
