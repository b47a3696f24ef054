/*
 * Draws an intraday price chart with an average-price line, volume bars and a hover crosshair,
 * from the IntradayData assigned to Data. OnPaint computes a price range centred on the previous
 * close and maps each point through two coordinate functions. For symbols where
 * SymbolNormalizer.IsGold returns false, x comes from the clock time on a fixed 240-minute
 * session. Otherwise x comes from the point's index. OnChartMouseMove uses the same plot bounds
 * and the same mapping to pick the hovered point. It stores the index for the next paint and
 * publishes a formatted HoverText through HoverTextChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AStockFloatWatch {
public sealed class IntradayPanel : Control {
    private IntradayData _data;
    /// <summary>
    /// -1 means no point is hovered; OnPaint only draws the crosshair for an index inside the point
    /// list.
    /// </summary>
    private int _hoverIndex = -1;
    /// <summary>
    /// Assigning new data drops the hover index and text, and tells listeners, so neither can point into a different point list.
    /// </summary>
    public string HoverText { get; private set; } public IntradayData Data { get { return _data; } set { _data = value; _hoverIndex = -1; HoverText = null; Invalidate(); RaiseHoverChanged(); } }
    public event EventHandler HoverTextChanged;
    /// <summary>
    /// Leaving the control clears the hover the same way assigning Data does, so the crosshair and
    /// HoverText never outlive the pointer.
    /// </summary>
    public IntradayPanel() { DoubleBuffered = true; BackColor = DesktopTheme.ChartSurface; SetStyle(ControlStyles.ResizeRedraw, true); MouseMove += OnChartMouseMove; MouseLeave += delegate { _hoverIndex = -1; HoverText = null; Invalidate(); RaiseHoverChanged(); }; }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // With no data or no points, only a centred placeholder is drawn; returning here keeps the
        // Max, Min and Points[0] calls below from running on an empty list.
        if (_data == null || _data.Points.Count == 0) { using (var brush = new SolidBrush(DesktopTheme.ChartMuted)) using (var font = new Font("Microsoft YaHei UI", 11f)) { string text = "暂无分时数据"; SizeF sz = g.MeasureString(text, font); g.DrawString(text, font, brush, Math.Max(15f, (Width - sz.Width) / 2), Math.Max(15f, (Height - sz.Height) / 2)); } return; }
        using (var legendFont = new Font(Font.FontFamily, 8f)) using (var averageBrush = new SolidBrush(Color.FromArgb(246, 201, 105))) g.DrawString(_data.AverageEstimated ? "━ 均线（按分钟量估算）" : "━ 分时均价", legendFont, averageBrush, 49, 0);
        // The volume strip sits 12 px under the price plot and takes the rest of the height, minus
        // 50 px for the time labels, but never less than 20 px.
        Rectangle pricePlot = PricePlotBounds(); Rectangle volumePlot = new Rectangle(pricePlot.Left, pricePlot.Bottom + 12, pricePlot.Width, Math.Max(20, ClientSize.Height - pricePlot.Bottom - 50));
        // The range is symmetric around the previous close, falling back to the first price when
        // PrevClose is not positive. For example, close 10, high 10.3 and low 9.8 give span 0.3
        // and a range of 9.7 to 10.3. A flat series gives span 0, which becomes max(0.01, 0.3% of
        // close) so the divisions below never divide by zero.
        decimal prevClose = _data.PrevClose > 0 ? _data.PrevClose : _data.Points[0].Price; decimal maxAbs = _data.Points.Max(p => Math.Max(p.Price, p.AveragePrice > 0 ? p.AveragePrice : p.Price)); decimal minAbs = _data.Points.Min(p => Math.Min(p.Price, p.AveragePrice > 0 ? p.AveragePrice : p.Price)); decimal span = Math.Max(Math.Abs(maxAbs - prevClose), Math.Abs(prevClose - minAbs)); if (span <= 0) span = Math.Max(0.01m, prevClose * 0.003m); decimal max = prevClose + span; decimal min = prevClose - span;
        Func<decimal, float> yFor = value => pricePlot.Bottom - (float)((value - min) / (max - min)) * pricePlot.Height;
        bool aShare = !SymbolNormalizer.IsGold(_data.Symbol);
        // A-share x is the clock position in the session; other symbols are spread evenly by
        // index, with a single point placed at the left edge.
        Func<int, float> xFor = index => pricePlot.Left + pricePlot.Width * (aShare ? TradingPosition(_data.Points[index].Time) : (_data.Points.Count <= 1 ? 0 : (float)index / (_data.Points.Count - 1)));
        using (var grid = new Pen(DesktopTheme.ChartBorder)) using (var zero = new Pen(DesktopTheme.ChartMuted, 1.6f)) using (var text = new SolidBrush(DesktopTheme.ChartMuted)) using (var smallFont = new Font(Font.FontFamily, 8.25f)) {
            // Because the range is symmetric, the middle of the five lines (i == 2) is exactly the
            // previous close and gets the heavier pen. Prices go on the left and percent change on
            // the right.
            for (int i = 0; i <= 4; i++) { float y = pricePlot.Top + pricePlot.Height * i / 4f; g.DrawLine(i == 2 ? zero : grid, pricePlot.Left, y, pricePlot.Right, y); decimal value = max - ((max - min) * i / 4); decimal gain = prevClose == 0 ? 0 : ((value - prevClose) / prevClose) * 100m; g.DrawString(value.ToString("0.###"), smallFont, text, 2, y - 7); string pct = gain.ToString("+0.00;-0.00;0.00") + "%"; g.DrawString(pct, smallFont, text, pricePlot.Right + 4, y - 7); }
            for (int i = 0; i <= 4; i++) { float x = pricePlot.Left + pricePlot.Width * i / 4f; g.DrawLine(grid, x, pricePlot.Top, x, volumePlot.Bottom); }
        }
        // Points with no positive average are left out of the average line, so it may have fewer
        // vertices than the price line.
        PointF[] pricePoints = new PointF[_data.Points.Count]; List<PointF> averagePoints = new List<PointF>(); for (int i = 0; i < _data.Points.Count; i++) { pricePoints[i] = new PointF(xFor(i), yFor(_data.Points[i].Price)); if (_data.Points[i].AveragePrice > 0) averagePoints.Add(new PointF(xFor(i), yFor(_data.Points[i].AveragePrice))); }
        // The line and its gradient fill are red-or-green by the last price against the previous
        // close. The fill closes the price polyline down to the plot bottom. A single point draws
        // no line at all.
        if (pricePoints.Length > 1) { Color trend = _data.Points.Last().Price >= prevClose ? DesktopTheme.Rise : DesktopTheme.Fall; using (var area = new GraphicsPath()) { area.AddLines(pricePoints); area.AddLine(pricePoints[pricePoints.Length - 1].X, pricePoints[pricePoints.Length - 1].Y, pricePoints[pricePoints.Length - 1].X, pricePlot.Bottom); area.AddLine(pricePoints[pricePoints.Length - 1].X, pricePlot.Bottom, pricePoints[0].X, pricePlot.Bottom); area.CloseFigure(); using (var fill = new LinearGradientBrush(pricePlot, Color.FromArgb(58, trend), Color.FromArgb(3, trend), LinearGradientMode.Vertical)) g.FillPath(fill, area); } using (var line = new Pen(trend, 2f)) g.DrawLines(line, pricePoints); if (averagePoints.Count > 1) using (var avg = new Pen(Color.FromArgb(246, 201, 105), 1.8f)) g.DrawLines(avg, averagePoints.ToArray()); }
        // Bars are scaled to the largest volume and skipped entirely when it is zero. Width is
        // plot width per point clamped to 1 to 4 px, e.g. 400 px over 240 points gives 1.67 px.
        // Each bar is coloured against the prior point's price, and the first bar against the
        // previous close.
        decimal maxVolume = _data.Points.Max(p => p.Volume); if (maxVolume > 0) { float width = Math.Max(1f, Math.Min(4f, pricePlot.Width / (float)_data.Points.Count)); for (int i = 0; i < _data.Points.Count; i++) { float h = (float)(_data.Points[i].Volume / maxVolume) * volumePlot.Height; decimal previous = i == 0 ? prevClose : _data.Points[i - 1].Price; Color barColor = _data.Points[i].Price >= previous ? DesktopTheme.Rise : DesktopTheme.Fall; using (var brush = new SolidBrush(Color.FromArgb(125, barColor))) g.FillRectangle(brush, xFor(i) - width / 2f, volumePlot.Bottom - h, width, h); } }
        // A-share axes always show the fixed session bounds; other symbols show the first and last
        // point times.
        using (var axis = new SolidBrush(DesktopTheme.ChartMuted)) using (var axisFont = new Font(Font.FontFamily, 8.25f)) { string startLabel = aShare ? "09:30" : _data.Points.First().Time.ToString("HH:mm"); string endLabel = aShare ? "15:00" : _data.Points.Last().Time.ToString("HH:mm"); g.DrawString(startLabel, axisFont, axis, pricePlot.Left, volumePlot.Bottom + 5); SizeF endSize = g.MeasureString(endLabel, axisFont); g.DrawString(endLabel, axisFont, axis, pricePlot.Right - endSize.Width, volumePlot.Bottom + 5); }
        if (_hoverIndex >= 0 && _hoverIndex < _data.Points.Count) { MinutePoint point = _data.Points[_hoverIndex]; float x = xFor(_hoverIndex), y = yFor(point.Price); using (var guide = new Pen(Color.FromArgb(105, 60, 60, 60))) { guide.DashStyle = DashStyle.Dash; g.DrawLine(guide, x, pricePlot.Top, x, volumePlot.Bottom); g.DrawLine(guide, pricePlot.Left, y, pricePlot.Right, y); } using (var marker = new SolidBrush(DesktopTheme.Blue)) g.FillEllipse(marker, x - 3, y - 3, 6, 6); }
    }
    private void OnChartMouseMove(object sender, MouseEventArgs e) {
        if (_data == null || _data.Points.Count == 0) return; Rectangle plot = PricePlotBounds();
        // The pointer's fraction across the plot is matched the same way xFor places points. For
        // gold it is rounded to an index. Otherwise the point whose session position is closest is
        // chosen, and the result is clamped into the list.
        float relative = (float)(e.X - plot.Left) / Math.Max(1, plot.Width); int nearest = SymbolNormalizer.IsGold(_data.Symbol) ? (int)Math.Round(relative * (_data.Points.Count - 1)) : _data.Points.Select((p, i) => new { i, d = Math.Abs(TradingPosition(p.Time) - relative) }).OrderBy(p => p.d).First().i; nearest = Math.Max(0, Math.Min(_data.Points.Count - 1, nearest));
        // Staying on the same point returns early, so no repaint or event fires. The gain here
        // uses PrevClose as stored and shows 0 when it is zero.
        if (nearest == _hoverIndex) return; _hoverIndex = nearest; MinutePoint point = _data.Points[nearest]; decimal gain = _data.PrevClose == 0 ? 0 : (point.Price - _data.PrevClose) / _data.PrevClose * 100m; HoverText = string.Format("{0:HH:mm}  价格 {1:0.###}  均价 {2}  涨跌 {3:+0.00;-0.00;0.00}%", point.Time, point.Price, point.AveragePrice > 0 ? point.AveragePrice.ToString("0.###") : "--", gain); Invalidate(); RaiseHoverChanged();
    }
    private void RaiseHoverChanged() { if (HoverTextChanged != null) HoverTextChanged(this, EventArgs.Empty); }
    /// <summary>
    /// Morning minutes count from 09:30 and afternoon minutes from 13:00 plus 120, over a
    /// 240-minute day. For example, 10:30 gives 60/240 = 0.25, 13:30 gives 150/240 = 0.625 and
    /// 15:00 gives 1. Results are clamped to 0..1.
    /// </summary>
    private static float TradingPosition(DateTime time) { int minute = time.Hour * 60 + time.Minute; int tradingMinute = minute <= 11 * 60 + 30 ? minute - (9 * 60 + 30) : 120 + (minute - (13 * 60)); return Math.Max(0f, Math.Min(1f, tradingMinute / 240f)); }
    /// <summary>
    /// A 48 px left margin holds the price labels drawn at x = 2. The 112 px taken off the width
    /// leaves room for the percent labels at Right + 4. Both sides keep at least 80 px.
    /// </summary>
    private Rectangle PricePlotBounds() { return new Rectangle(48, 18, Math.Max(80, ClientSize.Width - 112), Math.Max(80, (int)(ClientSize.Height * 0.66f))); }
}}
