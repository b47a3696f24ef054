/*
 * Draws a candlestick chart with a five-line price grid, 5, 10 and 20 period moving averages, and
 * first and last date labels, and tracks which bar the mouse is over. Painting and both mouse
 * handlers build the same plot rectangle from ClientSize and split its width into equal slots, one
 * per candle, so a cursor x maps back to the bar drawn there. Hover state is shared: mouse moves
 * and leaving update _hoverIndex and HoverText and raise HoverTextChanged, OnPaint reads the index
 * to draw a dashed marker, and a left click inside the plot moves the index and raises
 * CandleSelected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    public sealed class KlinePanel : Control
    {
        private List<Candle> _candles = new List<Candle>();
        /// <summary>
        /// -1 means no bar is hovered; OnPaint draws the marker only when the index also fits the
        /// current list.
        /// </summary>
        private int _hoverIndex = -1;

        /// <summary>
        /// Holds the date and open, high, low and close of the hovered bar, or null when nothing is
        /// hovered.
        /// </summary>
        public string HoverText { get; private set; }
        /// <summary>
        /// Assigning null stores an empty list, so painting and mouse handlers never see null;
        /// hover state is cleared, and listeners told, because old indexes may not fit the new list.
        /// </summary>
        public List<Candle> Candles { get { return _candles; } set { _candles = value ?? new List<Candle>(); _hoverIndex = -1; HoverText = null; Invalidate(); RaiseHoverChanged(); } }
        public event EventHandler HoverTextChanged;
        /// <summary>
        /// Raised by a left click inside the plot, with the candle whose slot holds the cursor.
        /// </summary>
        public event Action<Candle> CandleSelected;

        public KlinePanel()
        {
            DoubleBuffered = true;
            BackColor = DesktopTheme.ChartSurface;
            // Plot size and every coordinate come from ClientSize, so each resize needs a full
            // repaint.
            SetStyle(ControlStyles.ResizeRedraw, true);
            MouseMove += OnChartMouseMove;
            MouseClick += OnChartMouseClick;
            MouseLeave += delegate { _hoverIndex = -1; HoverText = null; Invalidate(); RaiseHoverChanged(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (_candles.Count == 0)
            {
                using (var brush = new SolidBrush(Color.Gray)) graphics.DrawString("暂无K线数据", Font, brush, new PointF(15,15));
                return;
            }
            // Margins are 52 px left for price labels, 30 top for the MA legend, 16 right and 37
            // bottom for dates; the 10 px floor keeps the scale positive on tiny controls. Both
            // mouse handlers rebuild this rectangle and must stay in step with it.
            var plot = new Rectangle(52, 30, Math.Max(10, ClientSize.Width - 68), Math.Max(10, ClientSize.Height - 67));
            // When every high equals every low the range would be zero, so max is raised by 1 to
            // keep the division in y defined.
            var max = _candles.Max(c => c.High); var min = _candles.Min(c => c.Low); if (max <= min) max = min + 1M;
            // Maps a price linearly with min at plot.Bottom and max at plot.Top; with min 10, max
            // 12, height 200 and bottom 230, a price of 11 lands at 230 - 0.5 * 200 = 130.
            Func<decimal, float> y = value => plot.Bottom - (float)((value - min) / (max - min)) * plot.Height;
            using (var gridBrush = new SolidBrush(DesktopTheme.ChartMuted))
            using (var grid = new Pen(DesktopTheme.ChartBorder))
            using (var font = new Font(Font.FontFamily, 7.5f))
            {
                // Draws five lines from top to bottom, labelled from max down to min in quarter
                // steps, each label raised 7 px.
                for (int i = 0; i <= 4; i++)
                {
                    float yy = plot.Top + plot.Height * i / 4f;
                    graphics.DrawLine(grid, plot.Left, yy, plot.Right, yy);
                    graphics.DrawString((max - (max - min) * i / 4M).ToString("0.###"), font, gridBrush, 2, yy - 7);
                }
            }
            // Each candle gets an equal slot, for example a 600 px plot with 120 candles gives 5
            // px.
            float step = (float)plot.Width / _candles.Count;
            // The body fills 65% of the slot, clamped to 2..9 px: a 5 px slot gives 3.25, a 20 px
            // slot gives 9.
            float width = Math.Max(2, Math.Min(9, step * 0.65f));
            for (int index = 0; index < _candles.Count; index++)
            {
                var candle = _candles[index];
                float x = plot.Left + (index + 0.5f) * step;
                float open = y(candle.Open), close = y(candle.Close), high = y(candle.High), low = y(candle.Low);
                // A bar whose close equals its open takes the Rise colour.
                var color = candle.Close >= candle.Open ? DesktopTheme.Rise : DesktopTheme.Fall;
                using (var pen = new Pen(color))
                using (var brush = new SolidBrush(color))
                {
                    graphics.DrawLine(pen, x, high, x, low);
                    float top = Math.Min(open, close);
                    // Screen y grows downward, so the smaller y is the higher price; the 1 px
                    // minimum keeps flat bars visible.
                    float height = Math.Max(1, Math.Abs(open - close));
                    graphics.FillRectangle(brush, x - width / 2, top, width, height);
                }
            }
            // The averages are drawn after the bars so their lines sit on top.
            DrawAverage(graphics, plot, y, step, 5, DesktopTheme.Blue);
            DrawAverage(graphics, plot, y, step, 10, Color.FromArgb(158, 206, 173));
            DrawAverage(graphics, plot, y, step, 20, Color.FromArgb(210, 173, 167));
            using (var font = new Font(Font.FontFamily, 7.5f))
            using (var mutedBrush = new SolidBrush(DesktopTheme.ChartMuted))
            {
                graphics.DrawString(_candles.First().Date.ToString("MM-dd"), font, mutedBrush, plot.Left, plot.Bottom + 5);
                // The last date is measured so it can be right-aligned to the plot edge.
                string last = _candles.Last().Date.ToString("MM-dd"); var size = graphics.MeasureString(last, font);
                graphics.DrawString(last, font, mutedBrush, plot.Right - size.Width, plot.Bottom + 5);
            }
            if (_hoverIndex >= 0 && _hoverIndex < _candles.Count)
            {
                float x = plot.Left + (_hoverIndex + 0.5f) * step;
                using (var pen = new Pen(Color.FromArgb(120, 170, 187, 179)) { DashStyle = DashStyle.Dash })
                    graphics.DrawLine(pen, x, plot.Top, x, plot.Bottom);
            }
        }

        /// <summary>
        /// Plots a simple moving average of Close; the legend label is drawn even when there are
        /// too few candles for a line, at a fixed x offset of 0, 43 or 94 chosen by period.
        /// </summary>
        private void DrawAverage(Graphics graphics, Rectangle plot, Func<decimal, float> y, float step, int period, Color color)
        {
            using (var font = new Font(Font.FontFamily, 7.3f, FontStyle.Bold))
            using (var brush = new SolidBrush(color))
            {
                graphics.DrawString("MA" + period, font, brush, plot.Left + (period == 5 ? 0 : period == 10 ? 43 : 94), 6);
            }
            // Point i averages candles i-period+1 through i and sits at the centre of slot i, so
            // with period 5 and 30 candles there are 26 points, the first at index 4.
            if (_candles.Count < period) return;
            var points = Enumerable.Range(period - 1, _candles.Count - period + 1)
                .Select(i => new PointF(plot.Left + step * (i + 0.5f), y(_candles.Skip(i - period + 1).Take(period).Average(c => c.Close))))
                .ToArray();
            // DrawLines needs at least two points, which fails when the count equals the period.
            if (points.Length < 2) return;
            using (var pen = new Pen(color, 1.65f) { LineJoin = LineJoin.Round })
                graphics.DrawLines(pen, points);
        }

        private void OnChartMouseMove(object sender, MouseEventArgs e)
        {
            if (_candles.Count == 0) return;
            var plot = new Rectangle(52, 30, Math.Max(10, ClientSize.Width - 68), Math.Max(10, ClientSize.Height - 67));
            // Dividing by the slot width that painting uses picks the bar under the cursor, also
            // when a slot is narrower than 1 px; the result is clamped so positions outside the
            // plot map to the nearest end bar.
            int index = (int)((e.X - plot.Left) / (plot.Width / (float)_candles.Count));
            index = Math.Max(0, Math.Min(_candles.Count - 1, index));
            // Repainting and raising the event only when the bar changes avoids work on every
            // pixel of movement.
            if (index != _hoverIndex)
            {
                _hoverIndex = index;
                var candle = _candles[index];
                HoverText = string.Format("{0:yyyy-MM-dd}  开 {1:0.###}  高 {2:0.###}  低 {3:0.###}  收 {4:0.###}", candle.Date, candle.Open, candle.High, candle.Low, candle.Close);
                Invalidate();
                RaiseHoverChanged();
            }
        }

        private void OnChartMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _candles.Count == 0) return;
            var plot = new Rectangle(52, 30, Math.Max(10, ClientSize.Width - 68), Math.Max(10, ClientSize.Height - 67));
            // Unlike hovering, clicks outside the plot are ignored rather than clamped to an end
            // bar.
            if (!plot.Contains(e.Location)) return;
            int index = (int)((e.X - plot.Left) / (plot.Width / (float)_candles.Count));
            index = Math.Max(0, Math.Min(_candles.Count - 1, index));
            // A click moves the marker but leaves HoverText and HoverTextChanged untouched.
            _hoverIndex = index;
            Invalidate();
            if (CandleSelected != null) CandleSelected(_candles[index]);
        }

        private void RaiseHoverChanged() { if (HoverTextChanged != null) HoverTextChanged(this, EventArgs.Empty); }
    }
}
