/*
 * Shows a borderless detail window for one symbol with the price, the change, twelve quote
 * metrics, a swappable intraday or candle chart and an order book. Once the form is shown it
 * fetches the quote, loads the chart for the selected mode, and then starts a five-second timer
 * that repeats both. All chart loads share the _loading flag. _chartRevision discards results that
 * arrive after the mode, range or day changes. _reloadPending replays a request that came in while
 * a load was running. The window draws its own rounded border, handles dragging itself and reports
 * 8-pixel resize edges.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AStockFloatWatch;

public sealed class KlineForm : BufferedDialog
{
    private readonly string _symbol;
    private readonly string _name;
    /// <summary>
    /// The three services are owned by this form and disposed in FormClosed together with the
    /// timer.
    /// </summary>
    private readonly KlineService _klineService = new KlineService();
    private readonly IntradayService _intradayService = new IntradayService();
    private readonly QuoteService _quoteService = new QuoteService();
    private readonly IntradayPanel _intradayChart = new IntradayPanel();
    private readonly KlinePanel _klineChart = new KlinePanel();
    private readonly OrderBookPanel _orderBook = new OrderBookPanel();
    private readonly Panel _chartHost = new Panel();
    private readonly Label _priceLabel = new Label();
    private readonly Label _changeLabel = new Label();
    private readonly Label _metricsLabel = new Label();
    private readonly TableLayoutPanel _metricGrid = new TableLayoutPanel();
    /// <summary>
    /// Filled in the order of the labels array built in the constructor, and written by index from
    /// RefreshQuoteAsync, so both orders must stay aligned.
    /// </summary>
    private readonly Label[] _metricValues = new Label[12];
    private readonly Label _status = new Label();
    private readonly Panel _header = new Panel();
    private readonly Label _nameLabel = new Label();
    private readonly Label _codeLabel = new Label();
    private readonly ComboBox _mode = new ComboBox();
    private readonly ComboBox _range = new ComboBox();
    private readonly Panel _rangePanel = new Panel();
    private readonly Button[] _modeButtons = new Button[4];
    private readonly Button[] _rangeButtons = new Button[3];
    /// <summary>
    /// Only the close button is created here; the mode and range tab buttons are built in the
    /// constructor loops.
    /// </summary>
    private readonly Button _close = new RoundedButton();
    private readonly System.Windows.Forms.Timer _refreshTimer = new System.Windows.Forms.Timer();
    private Quote _quote;
    /// <summary>
    /// Shared by every chart load, so only one intraday, historical-day or candle request is in
    /// flight at a time.
    /// </summary>
    private bool _loading;
    private bool _quoteRefreshing;
    /// <summary>
    /// Each load captures this counter before its request and drops its result if the counter
    /// changed while waiting.
    /// </summary>
    private int _chartRevision;
    /// <summary>
    /// While true, a change of the mode combo restyles the tabs but bumps no revision and starts no
    /// reload.
    /// </summary>
    private bool _suppressModeReload;
    private bool _reloadPending;
    /// <summary>
    /// Set only when a candle is picked in daily mode; it enables the clickable status line and
    /// pauses the timer's candle refresh.
    /// </summary>
    private DateTime? _selectedCandleDate;
    private int? _pastDayRevision;
    private bool _shown;
    private readonly bool _showWithoutActivation;
    /// <summary>
    /// Stays false until the constructor finishes, so WndProc leaves hit-testing alone during
    /// construction.
    /// </summary>
    private bool _customChrome;

    protected override bool ShowWithoutActivation => _showWithoutActivation;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            // The public constructor passes false, so only the internal overload can request a
            // non-activating window.
            if (_showWithoutActivation) parameters.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
            return parameters;
        }
    }

    public KlineForm(string symbol, string name)
        : this(symbol, name, showWithoutActivation: false)
    {
    }

    internal KlineForm(string symbol, string name, bool showWithoutActivation)
    {
        _showWithoutActivation = showWithoutActivation;
        _symbol = symbol;
        _name = name;
        Text = name + " · 行情详情";
        Font = new Font("Microsoft YaHei UI", 8.25F);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 500);
        MinimumSize = new Size(610, 470);
        FormBorderStyle = FormBorderStyle.None;
        BackColor = DesktopTheme.ChartSurface;
        ForeColor = DesktopTheme.TopInk;
        ShowInTaskbar = false;
        _header.BackColor = DesktopTheme.ChartSurface;
        _nameLabel.Text = name;
        _nameLabel.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold);
        _nameLabel.ForeColor = DesktopTheme.TopInk;
        _codeLabel.Text = DisplayCode(symbol) + " · 行情详情";
        _codeLabel.ForeColor = DesktopTheme.ChartMuted;
        _close.Text = "×";
        _close.BackColor = Color.FromArgb(52, 78, 65);
        _close.ForeColor = Color.FromArgb(245, 172, 131);
        _close.Click += (_, _) => Close();
        _header.Controls.AddRange(new Control[] { _nameLabel, _codeLabel, _close });
        // The combo indexes carry the meaning used everywhere below: 0 is intraday, and 1, 2 and 3
        // are day, week and month candles.
        _mode.Items.AddRange(new object[] { "分时", "日 K", "周 K", "月 K" });
        _mode.SelectedIndex = 0;
        _range.Items.AddRange(new object[] { "30 根", "60 根", "120 根" });
        _range.SelectedIndex = 1;
        for (int i = 0; i < 4; i++)
        {
            // A per-iteration copy, so each click handler keeps its own index instead of the final
            // loop value.
            int index = i;
            RoundedButton button = new RoundedButton
            {
                Text = _mode.Items[i].ToString(),
                Font = Font,
                CornerRadius = 7
            };
            button.Click += (_, _) => _mode.SelectedIndex = index;
            _header.Controls.Add(button);
            _modeButtons[i] = button;
        }

        _rangePanel.BackColor = BackColor;
        _rangePanel.Controls.Add(new Label
        {
            Text = "显示范围",
            ForeColor = DesktopTheme.ChartMuted,
            Bounds = new Rectangle(0, 4, 60, 23)
        });
        for (int index = 0; index < 3; index++)
        {
            int currentIndex = index;
            RoundedButton button = new RoundedButton
            {
                Text = _range.Items[index].ToString(),
                Bounds = new Rectangle(61 + index * 58, 2, 52, 25),
                Font = Font,
                CornerRadius = 6
            };
            button.Click += (_, _) => _range.SelectedIndex = currentIndex;
            _rangePanel.Controls.Add(button);
            _rangeButtons[index] = button;
        }
        // The reload waits until Shown has run, because selections made in the constructor must
        // not start network requests.
        _mode.SelectedIndexChanged += async (_, _) =>
        {
            UpdateTabs();
            if (!_suppressModeReload)
            {
                _chartRevision++;
                if (_shown) await LoadModeAsync();
            }
        };
        _range.SelectedIndexChanged += async (_, _) =>
        {
            UpdateTabs();
            _chartRevision++;
            // The range only affects candle modes, so in intraday mode it just restyles the tabs
            // and invalidates pending results.
            if (_shown && _mode.SelectedIndex > 0) await LoadModeAsync();
        };

        _priceLabel.Font = new Font("Segoe UI", 20F, FontStyle.Bold);
        _priceLabel.ForeColor = DesktopTheme.TopInk;
        _changeLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

        _metricGrid.ColumnCount = 4;
        _metricGrid.RowCount = 3;
        _metricGrid.Margin = Padding.Empty;
        for (int i = 0; i < 4; i++) _metricGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        for (int i = 0; i < 3; i++) _metricGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333F));
        string[] labels = { "开盘", "最高", "最低", "前收", "换手率", "量比", "振幅", "总市值", "流通市值", "市盈率", "市净率", "涨跌幅" };
        for (int i = 0; i < 12; i++)
        {
            var cell = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            Label title = new Label { Text = labels[i], ForeColor = DesktopTheme.ChartMuted, Bounds = new Rectangle(0, 0, 57, 22), Font = Font };
            Label value = new Label { Text = "—", ForeColor = DesktopTheme.TopInk, Bounds = new Rectangle(57, 0, 92, 22), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            cell.Controls.AddRange(new Control[] { title, value });
            // Cell i goes to column i % 4 and row i / 4; for example, index 5 (量比) lands in column
            // 1, row 1.
            _metricGrid.Controls.Add(cell, i % 4, i / 4);
            _metricValues[i] = value;
        }
        _chartHost.Controls.Add(_intradayChart);
        _intradayChart.Dock = DockStyle.Fill;
        _orderBook.BackColor = BackColor;
        _orderBook.Font = Font;
        _status.ForeColor = DesktopTheme.ChartMuted;
        _status.Font = new Font(Font.FontFamily, 8F);
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.Click += async (_, _) =>
        {
            // Does nothing unless a daily candle is currently selected.
            if (_selectedCandleDate.HasValue) await LoadSelectedDayAsync(_selectedCandleDate.Value);
        };
        _intradayChart.HoverTextChanged += (_, _) => UpdateIntradayStatus();
        _klineChart.HoverTextChanged += (_, _) =>
        {
            // Hover text is not allowed to overwrite the status line while a selected candle's
            // details and click hint are shown.
            if (!_selectedCandleDate.HasValue && !string.IsNullOrEmpty(_klineChart.HoverText))
                _status.Text = _klineChart.HoverText;
        };
        _klineChart.CandleSelected += candle =>
        {
            // In weekly or monthly mode the date is cleared, so the status line shows the candle
            // but offers no day drill-down.
            _selectedCandleDate = _mode.SelectedIndex == 1 ? candle.Date.Date : null;
            _status.Cursor = _selectedCandleDate.HasValue ? Cursors.Hand : Cursors.Default;
            _status.Text = $"{candle.Date:yyyy-MM-dd} 开 {candle.Open:0.##} 高 {candle.High:0.##} 低 {candle.Low:0.##} 收 {candle.Close:0.##}" + (_selectedCandleDate.HasValue ? " · 点击查看当天分时" : "");
        };

        Controls.AddRange(new Control[] { _header, _priceLabel, _changeLabel, _rangePanel, _metricGrid, _chartHost, _orderBook, _status });
        Point drag = Point.Empty;
        // Stores the screen position, not the control-relative one, so the offset stays correct
        // while the form itself moves.
        MouseEventHandler down = (_, e) => { if (e.Button == MouseButtons.Left) drag = Cursor.Position; };
        MouseEventHandler move = (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            Point current = Cursor.Position;
            // The form moves by the cursor delta since the last event; going from (100,100) to
            // (110,95) gives Left +10 and Top −5.
            Left += current.X - drag.X;
            Top += current.Y - drag.Y;
            drag = current;
        };
        foreach (var control in new Control[] { _header, _nameLabel, _codeLabel })
        { control.MouseDown += down; control.MouseMove += move; }
        Resize += (_, _) => LayoutPreview();
        UpdateTabs();
        LayoutPreview();
        _customChrome = true;
        _refreshTimer.Interval = 5000;
        _refreshTimer.Tick += async (_, _) =>
        {
            await RefreshQuoteAsync();
            // The intraday chart is refreshed silently, with no loading text, and is skipped while
            // a past day loaded for this revision is displayed.
            if (_mode.SelectedIndex == 0 && _pastDayRevision != _chartRevision) await LoadIntradayAsync(false);
            else if (_mode.SelectedIndex > 0 && !_selectedCandleDate.HasValue) await LoadCandleAsync();
        };
        Shown += async (_, _) =>
        {
            _shown = true;
            await RefreshQuoteAsync();
            // Each await can outlast the form, so the handler stops before loading or starting the
            // timer once the form is gone.
            if (IsDisposed || Disposing) return;
            await LoadModeAsync();
            if (IsDisposed || Disposing) return;
            _refreshTimer.Start();
        };
        FormClosed += (_, _) =>
        {
            _refreshTimer.Dispose();
            _quoteService.Dispose();
            _intradayService.Dispose();
            _klineService.Dispose();
        };
    }

    private void UpdateTabs()
    {
        // The range buttons only apply to candle modes, so the panel is hidden in intraday mode.
        _rangePanel.Visible = _mode.SelectedIndex > 0;
        for (int i = 0; i < _modeButtons.Length; i++)
            StyleTab(_modeButtons[i], _mode.SelectedIndex == i);
        for (int i = 0; i < _rangeButtons.Length; i++)
            StyleTab(_rangeButtons[i], _range.SelectedIndex == i);
        // Hiding or showing the range panel moves the metric grid, so the layout is recomputed
        // here.
        LayoutPreview();
    }

    private static void StyleTab(Button button, bool active)
    {
        button.BackColor = active ? Color.FromArgb(245, 172, 131) : Color.FromArgb(52, 78, 65);
        button.ForeColor = active ? DesktopTheme.Ink : DesktopTheme.ChartMuted;
    }

    private void LayoutPreview()
    {
        int width = ClientSize.Width;
        int height = ClientSize.Height;
        // The header is 59 pixels high, which matches the divider line drawn at y = 59 in OnPaint.
        _header.SetBounds(0, 0, width, 59);
        _nameLabel.SetBounds(16, 8, 200, 24);
        _codeLabel.SetBounds(16, 32, 220, 19);
        _close.SetBounds(width - 43, 17, 27, 27);
        for (int i = 0; i < 4; i++)
            _modeButtons[i]?.SetBounds(width - 262 + i * 49, 16, 46, 29);
        // The price label widens to fit its text, with a 95-pixel minimum, and the change label
        // starts 12 pixels after it.
        int priceWidth = Math.Max(95, TextRenderer.MeasureText(_priceLabel.Text, _priceLabel.Font, Size.Empty, TextFormatFlags.NoPadding).Width);
        _priceLabel.SetBounds(16, 65, priceWidth + 2, 37);
        _changeLabel.SetBounds(16 + priceWidth + 12, 73, width - priceWidth - 44, 26);
        _rangePanel.SetBounds(16, 105, width - 32, 30);
        bool rangeVisible = _mode.SelectedIndex > 0;
        // The grid moves down 33 pixels when the range panel is shown. At height 500 in day mode
        // the chart starts at 222 and is 244 pixels tall.
        int gridY = rangeVisible ? 143 : 110;
        _metricGrid.SetBounds(16, gridY, width - 32, 72);
        int chartY = gridY + 79;
        // The chart takes the width left of the 165-pixel order book; at width 640 the chart spans
        // x 13 to 455 and the book starts at 459.
        _chartHost.SetBounds(13, chartY, width - 198, height - chartY - 34);
        _orderBook.SetBounds(width - 181, chartY, 165, height - chartY - 34);
        _status.SetBounds(16, height - 30, width - 32, 24);
        using var path = RoundedPanel.RoundedShape(new Rectangle(0, 0, width, height), 18);
        // The previous region is disposed before being replaced, because this runs on every resize
        // and every quote refresh.
        Region?.Dispose();
        Region = new Region(path);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(DesktopTheme.ChartBorder);
        using var border = RoundedPanel.RoundedShape(new Rectangle(0, 0, Width - 1, Height - 1), 18);
        e.Graphics.DrawPath(pen, border);
        e.Graphics.DrawLine(pen, 0, 59, Width, 59);
    }

    protected override void WndProc(ref System.Windows.Forms.Message message)
    {
        base.WndProc(ref message);
        if (!_customChrome) return;
        const int wmNchittest = 0x0084;
        const int htClient = 1, htLeft = 10, htRight = 11, htTop = 12, htTopLeft = 13;
        const int htTopRight = 14, htBottom = 15, htBottomLeft = 16, htBottomRight = 17;
        // Only hits that the system already classed as client area are reclassified, so other
        // results pass through untouched.
        if (message.Msg != wmNchittest || (int)message.Result != htClient) return;

        var cursor = PointToClient(Cursor.Position);
        // Bands 8 pixels wide along each client edge become resize zones; for example, a cursor at
        // (3,3) reports the top-left corner.
        bool left = cursor.X < 8, right = cursor.X >= ClientSize.Width - 8;
        bool top = cursor.Y < 8, bottom = cursor.Y >= ClientSize.Height - 8;
        if (top && left) message.Result = (IntPtr)htTopLeft;
        else if (top && right) message.Result = (IntPtr)htTopRight;
        else if (bottom && left) message.Result = (IntPtr)htBottomLeft;
        else if (bottom && right) message.Result = (IntPtr)htBottomRight;
        else if (left) message.Result = (IntPtr)htLeft;
        else if (right) message.Result = (IntPtr)htRight;
        else if (top) message.Result = (IntPtr)htTop;
        else if (bottom) message.Result = (IntPtr)htBottom;
    }

    private async Task RefreshQuoteAsync()
    {
        // The guard stops the Shown handler and timer ticks from running overlapping quote
        // requests.
        if (_quoteRefreshing || IsDisposed || Disposing) return;
        _quoteRefreshing = true;
        try
        {
            // Only one symbol is requested, so the first result (or null) is the whole answer.
            var quote = (await _quoteService.GetQuotesAsync(new[] { _symbol })).FirstOrDefault();
            if (quote != null && !quote.IsError)
            {
                RunOnUi(() =>
                {
                    _quote = quote;
                    // The code label switches from the static caption to the quote timestamp once
                    // a valid quote arrives.
                    _codeLabel.Text = $"{DisplayCode(_symbol)} · {quote.QuoteTime:MM/dd HH:mm:ss}";
                    _orderBook.Quote = quote;
                    _priceLabel.Text = FormatPrice(quote.Symbol, quote.Price);
                    _changeLabel.ForeColor = DesktopTheme.ReadableText(quote.Change < 0 ? DesktopTheme.Fall : DesktopTheme.Rise, DesktopTheme.ChartSurface);
                    // The three-section format signs each value; for example, −0.456 prints as
                    // "-0.46" and 0 prints as "0.00".
                    _changeLabel.Text = $"{quote.Change:+0.00;-0.00;0.00} ({quote.Percent:+0.00;-0.00;0.00}%)";
                    string[] values =
                    {
                        FormatMetric(quote.Open), FormatMetric(quote.High), FormatMetric(quote.Low), FormatMetric(quote.PrevClose),
                        FormatMetric(quote.TurnoverRate) + "%", FormatMetric(quote.VolumeRatio),
                        quote.PrevClose > 0 ? ((quote.High - quote.Low) / quote.PrevClose * 100).ToString("0.00") + "%" : "—",
                        FormatMetric(quote.MarketCap) + " 亿", FormatMetric(quote.FloatMarketCap) + " 亿",
                        FormatMetric(quote.Pe), FormatMetric(quote.Pb), quote.Percent.ToString("+0.00;-0.00;0.00") + "%"
                    };
                    for (int i = 0; i < values.Length; i++) _metricValues[i].Text = values[i];
                    // Re-run because the price text may have changed width.
                    LayoutPreview();
                });
            }
            else MarkQuoteUnavailable();
        }
        catch { MarkQuoteUnavailable(); }
        finally
        {
            _quoteRefreshing = false;
        }
    }

    private void MarkQuoteUnavailable()
    {
        RunOnUi(() =>
        {
            // The message differs depending on whether any valid quote has been received yet.
            _changeLabel.Text = _quote == null ? "行情暂不可用" : "连接中断 · 最近有效报价";
            _orderBook.Quote = null;
        });
    }

    private async Task LoadModeAsync()
    {
        if (_loading)
        {
            // The request is not dropped: CompleteChartLoad or this method's finally block replays
            // it once the running load ends.
            _reloadPending = true;
            return;
        }
        try
        {
            _rangePanel.Visible = _mode.SelectedIndex > 0;
            if (_mode.SelectedIndex == 0) await LoadIntradayAsync(true);
            else await LoadCandleAsync();
        }
        finally
        {
            // This replays a request that came in during the inner load; the flag is cleared first
            // so the replay runs once.
            if (_reloadPending && !IsDisposed)
            {
                _reloadPending = false;
                await LoadModeAsync();
            }
        }
    }

    private async Task LoadIntradayAsync(bool showLoading)
    {
        if (_loading) return;
        _loading = true;
        int revision = _chartRevision;
        if (showLoading) _status.Text = "正在加载当日分时走势…";
        try
        {
            // Passes 0 when no quote has arrived yet.
            decimal previousClose = _quote == null ? 0 : _quote.PrevClose;
            var data = await _intradayService.GetIntradayAsync(_symbol, previousClose);
            RunOnUi(() =>
            {
                // Also drops the result when the user has left intraday mode, even if the revision
                // happens to match.
                if (revision != _chartRevision || _mode.SelectedIndex != 0) return;
                _intradayChart.Data = data;
                ShowChart(_intradayChart);
                UpdateIntradayStatus();
            });
        }
        catch (Exception exception)
        {
            // Errors from a superseded request are not shown, so they cannot overwrite a newer
            // load's status.
            if (revision == _chartRevision) _status.Text = "分时加载失败：" + exception.Message;
        }
        finally
        {
            CompleteChartLoad();
        }
    }

    private async Task LoadSelectedDayAsync(DateTime date)
    {
        // A click made while another load runs is ignored rather than queued.
        if (_loading) return;
        _loading = true;
        int revision = _chartRevision;
        _status.Text = $"正在加载 {date:yyyy-MM-dd} 的分时走势…";
        try
        {
            var data = await _intradayService.GetHistoricalIntradayAsync(_symbol, date);
            RunOnUi(() =>
            {
                // The combo switch to intraday runs with the suppression flag and bumps no revision.
                // The revision is noted, so the timer leaves the past day shown until the mode,
                // range or day changes.
                if (revision != _chartRevision) return;
                _pastDayRevision = _chartRevision;
                _selectedCandleDate = null;
                _status.Cursor = Cursors.Default;
                _intradayChart.Data = data;
                _suppressModeReload = true;
                try { _mode.SelectedIndex = 0; }
                finally { _suppressModeReload = false; }
                ShowChart(_intradayChart);
                UpdateIntradayStatus();
            });
        }
        catch (Exception exception)
        {
            if (revision == _chartRevision) _status.Text = "历史分时加载失败：" + exception.Message;
        }
        finally
        {
            CompleteChartLoad();
        }
    }

    private async Task LoadCandleAsync()
    {
        if (_loading) return;
        _loading = true;
        int revision = _chartRevision;
        int mode = _mode.SelectedIndex;
        // Any earlier candle selection is cleared because the candle set is about to be replaced.
        _selectedCandleDate = null;
        _status.Cursor = Cursors.Default;
        // Range index 0 maps to 30 candles, index 2 to 120, and anything else to 60.
        int count = _range.SelectedIndex == 0 ? 30 : _range.SelectedIndex == 2 ? 120 : 60;
        string periodName = _mode.SelectedIndex == 1 ? "日" : _mode.SelectedIndex == 2 ? "周" : "月";
        _status.Text = $"正在加载{periodName}K线…";
        try
        {
            var candles = await _klineService.GetPeriodAsync(_symbol,
                mode == 2 ? "week" : mode == 1 ? "day" : "month", count);
            RunOnUi(() =>
            {
                if (revision != _chartRevision) return;
                _klineChart.Candles = candles;
                ShowChart(_klineChart);
                // RunOnUi swallows the InvalidOperationException that Last() throws on an empty
                // list, so an empty answer is shown as a load failure here.
                if (candles.Count == 0) { _status.Text = periodName + "K加载失败：暂无K线数据"; return; }
                var latest = candles.Last();
                _status.Text = $"{latest.Date:yyyy-MM-dd}  开 {latest.Open:0.###}  高 {latest.High:0.###}  低 {latest.Low:0.###}  收 {latest.Close:0.###}    {candles.Count} 根"
                    + (candles.Count < count ? "（当前可用历史）" : "");
            });
        }
        catch (Exception exception)
        {
            if (revision == _chartRevision) _status.Text = periodName + "K加载失败：" + exception.Message;
        }
        finally
        {
            CompleteChartLoad();
        }
    }

    private void CompleteChartLoad()
    {
        _loading = false;
        // The replay is posted with BeginInvoke, so it runs after the current call stack has
        // finished and only when a window handle exists.
        if (!_reloadPending || IsDisposed || Disposing || !IsHandleCreated) return;
        _reloadPending = false;
        BeginInvoke(new Action(async () => { if (!IsDisposed && !Disposing) await LoadModeAsync(); }));
    }

    private static List<Candle> AggregateCandles(List<Candle> daily, bool weekly) =>
        daily.GroupBy(c => weekly ? c.Date.Date.AddDays(-((int)c.Date.DayOfWeek + 6) % 7) : new DateTime(c.Date.Year, c.Date.Month, 1))
            .Select(group =>
            {
                var values = group.OrderBy(c => c.Date).ToList();
                return new Candle
                {
                    Date = values.Last().Date,
                    Open = values.First().Open,
                    Close = values.Last().Close,
                    High = values.Max(c => c.High),
                    Low = values.Min(c => c.Low),
                    Volume = values.Sum(c => c.Volume)
                };
            })
            .OrderBy(c => c.Date)
            .ToList();

    /// <summary>
    /// Invoke is used when called off the UI thread, otherwise the action runs directly, and
    /// nothing runs once the form is disposed or disposing.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (IsDisposed || Disposing) return;
        try
        {
            if (InvokeRequired) Invoke(action);
            else action();
        }
        catch (InvalidOperationException)
        {
            // 关闭窗口时部分在途网络任务仍会返回一次；窗体句柄已释放，直接丢弃过期回调。
        }
    }

    private void ShowChart(Control chart)
    {
        // Nothing happens when the requested chart is already the only child, which avoids flicker
        // on timer refreshes.
        if (_chartHost.Controls.Count == 1 && ReferenceEquals(_chartHost.Controls[0], chart)) return;
        // Clear removes but does not dispose the other chart, so its data survives until it is
        // shown again.
        _chartHost.Controls.Clear();
        chart.Dock = DockStyle.Fill;
        _chartHost.Controls.Add(chart);
        chart.BringToFront();
    }

    private void UpdateIntradayStatus()
    {
        // Hover text takes precedence; otherwise the status shows the latest point.
        if (!string.IsNullOrEmpty(_intradayChart.HoverText))
            _status.Text = _intradayChart.HoverText!;
        else if (_intradayChart.Data != null && _intradayChart.Data.Points.Count > 0)
        {
            var last = _intradayChart.Data.Points.Last();
            // A previous close of 10 and a last price of 10.3 give +3.00%; a previous close of
            // zero shows 0 instead of dividing.
            decimal percent = _intradayChart.Data.PrevClose == 0 ? 0 : (last.Price - _intradayChart.Data.PrevClose) / _intradayChart.Data.PrevClose * 100;
            // Data at intervals longer than one minute is labelled as five-minute data.
            _status.Text = $"{last.Time:yyyy-MM-dd HH:mm}  价格 {last.Price:0.###}  涨跌 {percent:+0.00;-0.00;0.00}%  {(_intradayChart.Data.IntervalMinutes > 1 ? "5分钟" : "分时")}";
        }
    }

    /// <summary>
    /// True only for a non-null quote that SymbolNormalizer does not class as gold and that has at
    /// least one bid with a positive price.
    /// </summary>
    internal static bool HasMarketDepth(Quote quote) => quote != null && !SymbolNormalizer.IsGold(quote.Symbol)
        && quote.Bids != null && quote.Bids.Any(x => x.Price > 0);
    private static string FormatPrice(string symbol, decimal price)
    {
        // Three decimals are used when the symbol's third character is '5' or '1', so a price of
        // 3.1 prints "3.100" rather than "3.10".
        bool three = !string.IsNullOrEmpty(symbol) && symbol.Length > 2 && (symbol[2] == '5' || symbol[2] == '1');
        return price.ToString(three ? "0.000" : "0.00");
    }

    private static string DisplayCode(string symbol)
    {
        if (SymbolNormalizer.IsGold(symbol)) return "XAU";
        // Drops the first two characters; for example, "ab123456" displays as "123456".
        return symbol.Substring(2);
    }

    internal static string FormatMetric(decimal value)
    {
        // Zero is treated as missing and shown as a dash; other values get thousands separators
        // and two decimals, so 12345.678 prints as "12,345.68".
        return value == 0 ? "—" : value.ToString("#,##0.00");
    }
}
