using System;

namespace AStockFloatWatch
{
    /// <summary>
    /// One K-line bar; Date is the bar's last trading day.
    /// </summary>
    public sealed class Candle
    {
        public DateTime Date { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
    }
}
