/*
 * Plain data holder for one market breadth snapshot: rise, fall and flat counts, optional limit
 * counts, a timestamp, and validity and historical flags.
 */
using System;

namespace AStockFloatWatch
{
    public sealed class MarketBreadth
    {
        public int UpCount { get; set; }
        public int DownCount { get; set; }
        public int FlatCount { get; set; }
        public int? LimitUpCount { get; set; }
        public int? LimitDownCount { get; set; }
        public DateTime UpdateTime { get; set; }
        public bool IsValid { get; set; }
        public bool IsHistorical { get; set; }
    }
}
