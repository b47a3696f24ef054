/*
 * Plain record of one intraday minute: time, price, average price and volume.
 */
using System;

namespace AStockFloatWatch
{
    public sealed class MinutePoint
    {
        public DateTime Time { get; set; }
        public decimal Price { get; set; }
        public decimal AveragePrice { get; set; }
        public decimal Volume { get; set; }
    }
}
