using System.Drawing;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    /// <summary>
    /// Five asks (卖5 at the top down to 卖1) over five bids (买1 down to 买5). Empty when there is no
    /// quote or the quote has no depth, as for gold.
    /// </summary>
    public sealed class OrderBookPanel : Control
    {
        private Quote _quote;
        public Quote Quote { get { return _quote; } set { _quote = value; Invalidate(); } }

        public OrderBookPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            using (var border = new Pen(DesktopTheme.ChartBorder)) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            if (!KlineForm.HasMarketDepth(_quote))
            {
                TextRenderer.DrawText(g, "暂无五档盘口", Font, ClientRectangle, DesktopTheme.ChartMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            float rowHeight = (Height - 12) / 10f;
            string[] numbers = { "一", "二", "三", "四", "五" };
            for (int row = 0; row < 10; row++)
            {
                bool ask = row < 5;
                int level = ask ? 4 - row : row - 5;
                var list = ask ? _quote.Asks : _quote.Bids;
                QuoteLevel item = level < list.Count ? list[level] : null;
                int top = (int)(4 + row * rowHeight + (ask ? 0 : 4));
                var cell = new Rectangle(8, top, Width - 16, (int)rowHeight);
                Color priceColor = item == null || item.Price == 0 || item.Price == _quote.PrevClose ? DesktopTheme.TopInk : item.Price > _quote.PrevClose ? DesktopTheme.Rise : DesktopTheme.Fall;
                TextRenderer.DrawText(g, (ask ? "卖" : "买") + numbers[level], Font, cell, DesktopTheme.ChartMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, item == null || item.Price == 0 ? "—" : item.Price.ToString(_quote.Price < 10 ? "0.000" : "0.00"), Font, new Rectangle(cell.Left + 30, cell.Top, 58, cell.Height), priceColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, item == null ? "" : item.Volume.ToString("0"), Font, cell, DesktopTheme.TopInk, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            using (var divider = new Pen(DesktopTheme.ChartBorder))
                g.DrawLine(divider, 6, 4 + 5 * rowHeight + 2, Width - 6, 4 + 5 * rowHeight + 2);
        }
    }
}
