/*
 * Membership purchase dialog that shows the current entitlement, creates a payment order for a
 * chosen plan, and polls that order every three seconds until it is paid, then revalidates the
 * session and closes. ApplyModernLayout repositions the constructor's controls and hides the
 * headings and both status labels, and OnPaintBackground paints their text instead.
 * CreateOrderAsync stores _lastOrderId and _checkoutUrl, which drive button enablement in SetBusy
 * and polling by the timer. The dialog closes with DialogResult OK once membership is active,
 * Retry on a 401 answer and Cancel when the user quits, and Session holds the latest validated
 * session.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    public sealed class MembershipForm : Form
    {
        private readonly AuthApiClient _api;
        private readonly AuthConfiguration _configuration;
        private readonly AuthLocalState _state;
        private readonly string _accountText;
        private readonly Label _statusLabel = new Label();
        private readonly Label _orderLabel = new Label();
        private readonly Button _monthlyButton = new RoundedButton();
        private readonly Button _yearlyButton = new RoundedButton();
        private readonly Button _lifetimeButton = new RoundedButton();
        private readonly Button _refreshButton = new RoundedButton();
        private readonly Button _copyButton = new RoundedButton();
        private readonly Button _paymentButton = new RoundedButton();
        /// <summary>
        /// Id of the most recently created order. It is null when there is none or when creation
        /// returned no order, and while it is set the timer keeps polling.
        /// </summary>
        private string _lastOrderId;
        /// <summary>
        /// Checkout address returned with the order; the payment button needs both this and an
        /// order id before it is enabled.
        /// </summary>
        private string _checkoutUrl;
        private readonly Timer _orderStatusTimer = new Timer();
        /// <summary>
        /// Set while a status query is in flight, so the timer tick and the refresh button never
        /// run CheckOrderStatusAsync at the same time.
        /// </summary>
        private bool _checkingOrder;

        /// <summary>
        /// Latest session the dialog has seen, replaced whenever validation succeeds, so the caller
        /// can read the current entitlement after the dialog closes.
        /// </summary>
        public AuthSessionResponse Session { get; private set; }

        public MembershipForm(AuthApiClient api, AuthConfiguration configuration, AuthLocalState state, AuthSessionResponse session)
        {
            _api = api;
            _configuration = configuration;
            _state = state;
            Session = session;
            // Uses the session's masked phone first, then the locally stored one, then a generic
            // placeholder.
            _accountText = "账号：" + (session.phoneMasked ?? state.phoneMasked ?? "当前手机号");
            Text = "开通会员 - 盯盘喵";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 565);
            Font = new Font("Microsoft YaHei UI", 10f);
            BackColor = DesktopTheme.Background;
            Controls.Add(new Label { Text = "选择会员套餐", Font = new Font("Microsoft YaHei UI", 19f, FontStyle.Bold), AutoSize = true, ForeColor = DesktopTheme.Ink, Location = new Point(153, 27) });
            Controls.Add(new Label { Text = _accountText, AutoSize = true, ForeColor = DesktopTheme.Secondary, Location = new Point(185, 72) });
            _statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            // ApplyModernLayout hides this label and OnPaintBackground paints its text, so the
            // form must repaint whenever the text changes.
            _statusLabel.TextChanged += delegate { Invalidate(); };
            _statusLabel.Location = new Point(30, 99);
            _statusLabel.Size = new Size(460, 44);
            Controls.Add(_statusLabel);
            // Each plan button starts an order for its plan id. Its two-line caption also serves
            // as the display name once the line break is replaced by a space.
            ConfigurePlanButton(_monthlyButton, "月卡\r\n6 元 / 30 天", new Point(30, 158), "monthly");
            ConfigurePlanButton(_yearlyButton, "年卡\r\n39 元 / 365 天", new Point(190, 158), "yearly");
            ConfigurePlanButton(_lifetimeButton, "永久卡\r\n99 元", new Point(350, 158), "lifetime");
            Panel orderPanel = new RoundedPanel { Location = new Point(30, 267), Size = new Size(460, 150), BackColor = Color.White };
            Controls.Add(orderPanel);
            _orderLabel.Text = "会员支付暂未开放。\r\n已有会员和试用权益可正常使用。";
            _orderLabel.Location = new Point(15, 13);
            _orderLabel.Size = new Size(428, 94);
            _orderLabel.TextAlign = ContentAlignment.MiddleCenter;
            _orderLabel.TextChanged += delegate { Invalidate(); };
            _orderLabel.ForeColor = DesktopTheme.Secondary;
            orderPanel.Controls.Add(_orderLabel);
            _paymentButton.Text = "打开官方支付页";
            _paymentButton.Location = new Point(82, 112);
            _paymentButton.Size = new Size(140, 29);
            // Stays disabled until an order with both an id and a checkout address exists.
            _paymentButton.Enabled = false;
            _paymentButton.Click += delegate { OpenOfficialPaymentPage(); };
            orderPanel.Controls.Add(_paymentButton);
            _copyButton.Text = "复制订单号";
            _copyButton.Location = new Point(238, 112);
            _copyButton.Size = new Size(128, 29);
            _copyButton.Enabled = false;
            _copyButton.Click += delegate
            {
                if (!string.IsNullOrWhiteSpace(_lastOrderId))
                {
                    Clipboard.SetText(_lastOrderId);
                    MessageBox.Show(this, "订单号已复制。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            orderPanel.Controls.Add(_copyButton);
            _refreshButton.Text = "刷新会员状态";
            _refreshButton.Location = new Point(118, 437);
            _refreshButton.Size = new Size(284, 42);
            _refreshButton.BackColor = DesktopTheme.Blue;
            _refreshButton.ForeColor = Color.White;
            _refreshButton.FlatStyle = FlatStyle.Flat;
            _refreshButton.FlatAppearance.BorderSize = 0;
            _refreshButton.Click += async delegate { await RefreshStatusAsync(); };
            Controls.Add(_refreshButton);
            Button closeButton = new RoundedButton { Text = "暂不开通，退出软件", Location = new Point(170, 501), Size = new Size(180, 34) };
            closeButton.Click += delegate
            {
                // Cancel tells the caller that the user declined to buy and chose to quit.
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(closeButton);
            // Shows the entitlement from the session passed in, before any order is placed.
            UpdateStatus(session.entitlement);
            _orderStatusTimer.Interval = 3000;
            // Each tick stops the timer before awaiting the query and restarts it only afterwards,
            // so a slow request cannot pile up overlapping ticks. Polling continues only while the
            // form is undisposed and an order id remains.
            _orderStatusTimer.Tick += async delegate
            {
                _orderStatusTimer.Stop();
                await CheckOrderStatusAsync(false);
                if (!IsDisposed && !string.IsNullOrWhiteSpace(_lastOrderId))
                {
                    _orderStatusTimer.Start();
                }
            };
            // Stops polling once the form closes. A modal dialog is hidden rather than disposed on
            // close, so the tick's IsDisposed check alone would not stop it.
            FormClosed += delegate { _orderStatusTimer.Stop(); };
            DesktopTheme.Apply(this);
            DesktopTheme.Primary(_refreshButton);
            _monthlyButton.BackColor = _yearlyButton.BackColor = _lifetimeButton.BackColor = DesktopTheme.Surface;
            _monthlyButton.ForeColor = _yearlyButton.ForeColor = _lifetimeButton.ForeColor = DesktopTheme.Ink;
            // Runs last so it overrides the positions and sizes set above. The label texts it
            // searches for must match the literals used when those labels were created.
            ApplyModernLayout(orderPanel, closeButton);
            DesktopTheme.ApplyDialogChrome(this, "会员中心", false);
        }

        private void ApplyModernLayout(Panel orderPanel, Button closeButton)
        {
            // Widens the dialog to 600 by 620. The three 172-wide plan buttons at x 30, 214 and
            // 398 then end at 570, which leaves a 30-pixel margin on each side.
            ClientSize = new Size(600, 620);
            // Hides the title and account labels because OnPaintBackground draws the same text
            // itself.
            foreach (Control child in Controls)
            {
                Label label = child as Label;
                if (label != null && label.Text == "选择会员套餐")
                {
                    label.Visible = false;
                }
                else if (label != null && label.Text.StartsWith("账号：", StringComparison.Ordinal))
                {
                    label.Visible = false;
                }
            }
            _statusLabel.SetBounds(30, 118, 540, 38);
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            // Hidden, but it still holds the status text and colour that OnPaintBackground reads.
            _statusLabel.Visible = false;
            Button[] plans = new[] { _monthlyButton, _yearlyButton, _lifetimeButton };
            for (int index = 0; index < plans.Length; index++)
            {
                plans[index].SetBounds(30 + index * 184, 176, 172, 100);
                RoundedButton roundedPlan = plans[index] as RoundedButton;
                if (roundedPlan != null)
                {
                    roundedPlan.CornerRadius = 20;
                    // Only the middle plan, the yearly one, gets the blue border.
                    roundedPlan.BorderColor = index == 1 ? DesktopTheme.Blue : DesktopTheme.Border;
                }
            }
            orderPanel.SetBounds(30, 295, 540, 161);
            RoundedPanel roundedPanel = orderPanel as RoundedPanel;
            if (roundedPanel != null) roundedPanel.CornerRadius = 20;
            _orderLabel.SetBounds(20, 15, 500, 92);
            _paymentButton.SetBounds(105, 112, 155, 34);
            _copyButton.SetBounds(278, 112, 155, 34);
            _refreshButton.SetBounds(80, 479, 440, 46);
            closeButton.SetBounds(195, 547, 210, 38);
            // Moves each panel child onto the form and adds the panel's offset so the child stays
            // where it appeared. For example, the payment button at (105, 112) inside the panel at
            // (30, 295) lands at (135, 407). Removing index 0 on each pass avoids enumerating the
            // collection while it changes.
            while (orderPanel.Controls.Count > 0)
            {
                Control child = orderPanel.Controls[0];
                orderPanel.Controls.Remove(child);
                child.Left += orderPanel.Left;
                child.Top += orderPanel.Top;
                Controls.Add(child);
            }
            // The emptied panel is removed and disposed, and OnPaintBackground paints a card in
            // its area instead.
            Controls.Remove(orderPanel);
            orderPanel.Dispose();
            // Hidden like the status label; OnPaintBackground draws its text centred and
            // word-wrapped.
            _orderLabel.Visible = false;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Paints the backdrop, the order card, and all heading and status text, because the
            // labels that carry that text are hidden.
            DesktopTheme.DrawFrostedBackground(e.Graphics, ClientRectangle);
            DesktopTheme.DrawCard(e.Graphics, new Rectangle(30, 341, 540, 161), 20);
            using (Font smallFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (Font titleFont = new Font("Microsoft YaHei UI", 21f, FontStyle.Bold))
            using (Font bodyFont = new Font("Microsoft YaHei UI", 10f))
            {
                TextRenderer.DrawText(e.Graphics, "MEMBERSHIP  /  DESKTOP", smallFont, new Rectangle(32, 59, 340, 25), DesktopTheme.ActionInk, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, "选择会员套餐", titleFont, new Rectangle(30, 78, 430, 44), DesktopTheme.Ink, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, _accountText, bodyFont, new Rectangle(32, 128, 520, 30), DesktopTheme.Secondary, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, _statusLabel.Text, bodyFont, new Rectangle(30, 164, 540, 38), _statusLabel.ForeColor, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, _orderLabel.Text, bodyFont, new Rectangle(50, 356, 500, 92), DesktopTheme.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
        }

        private void ConfigurePlanButton(Button button, string text, Point location, string planId)
        {
            button.Text = text;
            button.Location = location;
            button.Size = new Size(140, 84);
            button.BackColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = DesktopTheme.Border;
            button.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            // The delegate captures planId and text for each button, so every button orders its
            // own plan.
            button.Click += async delegate { await CreateOrderAsync(planId, text.Replace("\r\n", " ")); };
            Controls.Add(button);
        }

        private async Task CreateOrderAsync(string planId, string displayName)
        {
            // Disables the plan, refresh, copy and payment buttons while the request runs, so a
            // second order cannot start.
            SetBusy(true);
            try
            {
                // The payment method string is the same for every plan.
                CreateOrderResponse response = await _api.CreateOrderAsync(_state.token, _state.deviceId, planId, "alipay");
                // A response without an order leaves the id null, which keeps the copy button, the
                // payment button and polling off.
                _lastOrderId = response.order != null ? response.order.orderId : null;
                _checkoutUrl = response.checkoutUrl;
                _copyButton.Enabled = !string.IsNullOrWhiteSpace(_lastOrderId);
                _paymentButton.Enabled = !string.IsNullOrWhiteSpace(_lastOrderId) && !string.IsNullOrWhiteSpace(_checkoutUrl);
                // Amounts arrive in cents and are shown with at most two decimals, so 3900 becomes
                // "39 元" and 650 becomes "6.5 元". A missing order leaves the amount empty.
                string amount = response.order == null ? "" : (response.order.amountCents / 100m).ToString("0.##") + " 元";
                _orderLabel.Text = displayName + "，金额 " + amount + "\r\n订单号：" + (_lastOrderId ?? "创建失败") + "\r\n等待付款，软件将每3秒自动查询订单状态。";
                if (!string.IsNullOrWhiteSpace(_lastOrderId))
                {
                    // Calling Stop and then Start restarts the three-second interval for the new
                    // order, even if polling for an earlier order was already running.
                    _orderStatusTimer.Stop();
                    _orderStatusTimer.Start();
                }
                return;
            }
            catch (AuthApiException ex)
            {
                // A 401 means the stored token is no longer accepted, and Retry tells the caller
                // to log in again.
                if (ex.StatusCode == 401)
                {
                    MessageBox.Show(this, "登录已失效，请重新登录。", "登录失效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.Retry;
                    Close();
                    return;
                }
                MessageBox.Show(this, ex.Message, "创建订单失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception)
            {
                // Any other failure, such as a network error, is reported as being unable to reach
                // the server.
                MessageBox.Show(this, "无法连接认证服务器，不能离线创建订单。", "网络错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                // Runs on every exit path and restores the buttons from the order state that was
                // just stored.
                SetBusy(false);
            }
        }

        private async Task CheckOrderStatusAsync(bool showPendingMessage)
        {
            // Returns early when a query is already running or no order exists, so the timer and
            // the refresh button can both call this.
            if (_checkingOrder || string.IsNullOrWhiteSpace(_lastOrderId)) return;
            _checkingOrder = true;
            try
            {
                OrderStatusResponse status = await _api.GetOrderStatusAsync(_state.token, _state.deviceId, _lastOrderId);
                // A response without an order counts as pending, and so does any status other than
                // "paid", which is compared case-insensitively.
                if (!string.Equals(status.order != null ? status.order.status : "pending", "paid", StringComparison.OrdinalIgnoreCase))
                {
                    _orderLabel.Text = "订单号：" + _lastOrderId + "\r\n支付状态：等待付款\r\n完成付款后无需重复创建订单，本页会自动刷新。";
                    // Only the refresh button passes true. Timer polls stay silent and try again
                    // on the next tick.
                    if (showPendingMessage)
                    {
                        MessageBox.Show(this, "订单仍在等待付款，请完成支付后稍候。", "等待付款", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }
                // A paid order leads to a session validation, because the entitlement decides
                // whether the dialog closes, not the order itself.
                _orderStatusTimer.Stop();
                _orderLabel.Text = "订单号：" + _lastOrderId + "\r\n支付状态：已支付，正在开通会员…";
                AuthSessionResponse activated = await _api.ValidateAsync(_state.token, _state.deviceId);
                Session = activated;
                UpdateStatus(activated.entitlement);
                // If payment is confirmed but the entitlement is not yet active, the dialog stays
                // open and shows the updated status.
                if (activated.entitlement != null && activated.entitlement.active)
                {
                    MessageBox.Show(this, "付款已确认，会员已开通。", "开通成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (AuthApiException ex)
            {
                if (ex.StatusCode == 401)
                {
                    _orderStatusTimer.Stop();
                    MessageBox.Show(this, "登录已失效，请重新登录。", "登录失效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.Retry;
                    Close();
                    return;
                }
                // Errors other than 401 are shown only on a manual refresh; otherwise the next
                // tick simply queries again.
                if (showPendingMessage)
                {
                    MessageBox.Show(this, ex.Message, "订单查询失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception)
            {
                if (showPendingMessage)
                {
                    MessageBox.Show(this, "暂时无法查询订单，恢复联网后会继续自动刷新。", "网络错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // Cleared on every path so the next tick or refresh can query again.
                _checkingOrder = false;
            }
        }

        /// <summary>
        /// Checks any pending order first and then revalidates the session, so an active
        /// entitlement is picked up even when no order was placed in this dialog.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            SetBusy(true);
            if (!string.IsNullOrWhiteSpace(_lastOrderId))
            {
                await CheckOrderStatusAsync(true);
            }
            // CheckOrderStatusAsync may have closed the form; closing a modal form sets its result
            // but does not dispose it, and continuing would show boxes and set results on it.
            if (IsDisposed || DialogResult != DialogResult.None) return;
            try
            {
                AuthSessionResponse response = await _api.ValidateAsync(_state.token, _state.deviceId);
                Session = response;
                UpdateStatus(response.entitlement);
                // An active entitlement closes the dialog with OK. Otherwise the user is told that
                // nothing active was found, and the dialog stays open.
                if (response.entitlement != null && response.entitlement.active)
                {
                    MessageBox.Show(this, "会员状态已生效，现在可以进入盯盘软件。", "开通成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                MessageBox.Show(this, "暂未查询到已生效的会员，请确认付款或联系管理员。", "尚未生效", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            catch (AuthApiException ex)
            {
                if (ex.StatusCode == 401)
                {
                    MessageBox.Show(this, "登录已失效，请重新登录。", "登录失效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.Retry;
                    Close();
                    return;
                }
                MessageBox.Show(this, ex.Message, "刷新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception)
            {
                // Any failure that is not an API error is treated as no connection, and the dialog
                // refuses offline use.
                MessageBox.Show(this, "认证服务器连接失败，软件不允许离线使用。", "网络错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void OpenOfficialPaymentPage()
        {
            // Does nothing until an order with a checkout address exists.
            if (string.IsNullOrWhiteSpace(_checkoutUrl) || string.IsNullOrWhiteSpace(_lastOrderId)) return;
            try
            {
                Uri url;
                // Opens the address only if it parses as absolute HTTPS with exactly the expected
                // payment host and gateway path. Anything else is rejected before it reaches the
                // shell.
                if (!Uri.TryCreate(_checkoutUrl, UriKind.Absolute, out url) || url.Scheme != "https" || url.Host != "openapi.alipay.com" || url.AbsolutePath != "/gateway.do")
                {
                    throw new InvalidOperationException("支付地址无效。");
                }
                // UseShellExecute hands the address to the system's default handler for web links.
                Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                // Catches both the rejection above and any failure to start the handler, and shows
                // one message that asks the user to keep the order id.
                MessageBox.Show(this, "无法打开官方支付页面，请联系客服并提供订单号。", "打开失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void UpdateStatus(AuthEntitlement entitlement)
        {
            if (entitlement == null)
            {
                _statusLabel.Text = "无法读取会员状态";
                _statusLabel.ForeColor = DesktopTheme.ReadableText(DesktopTheme.Rise, DesktopTheme.Background);
                return;
            }
            if (entitlement.active)
            {
                // A lifetime status or a missing expiry is shown as permanent. Otherwise the UTC
                // expiry is converted to local time and formatted to the minute.
                string expiry = entitlement.status == "lifetime" || !entitlement.expiresAtUtc.HasValue ? "永久有效" : ("有效期至 " + entitlement.expiresAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                _statusLabel.Text = entitlement.displayName + " · " + expiry;
                // Active entitlements use the Fall colour adjusted for readability on the
                // background; missing or inactive ones use Rise.
                _statusLabel.ForeColor = DesktopTheme.ReadableText(DesktopTheme.Fall, DesktopTheme.Background);
                return;
            }
            // An inactive entitlement without a display name shows a generic expired message.
            _statusLabel.Text = entitlement.displayName ?? "试用或会员已到期";
            _statusLabel.ForeColor = DesktopTheme.ReadableText(DesktopTheme.Rise, DesktopTheme.Background);
        }

        /// <summary>
        /// While busy, every action button is disabled. Afterwards, copy and payment are re-enabled
        /// from the current order id and checkout address, the same rule CreateOrderAsync applies.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _monthlyButton.Enabled = !busy;
            _yearlyButton.Enabled = !busy;
            _lifetimeButton.Enabled = !busy;
            _refreshButton.Enabled = !busy;
            if (busy)
            {
                _copyButton.Enabled = false;
                _paymentButton.Enabled = false;
            }
            else
            {
                _copyButton.Enabled = !string.IsNullOrWhiteSpace(_lastOrderId);
                _paymentButton.Enabled = !string.IsNullOrWhiteSpace(_lastOrderId) && !string.IsNullOrWhiteSpace(_checkoutUrl);
            }
            UseWaitCursor = busy;
        }

        protected override void Dispose(bool disposing)
        {
            // The form owns the timer and releases it when it is disposed.
            if (disposing) _orderStatusTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
