using System;
using System.Collections.Generic;

namespace AStockFloatWatch
{
    /// <summary>
    /// One quote from the quote feed. Market caps are in 亿; a quote that could not be read carries
    /// an Error text instead of prices.
    /// </summary>
    public sealed class Quote
    {
        public string Symbol { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Change { get; set; }
        public decimal Percent { get; set; }
        public decimal PrevClose { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal TurnoverRate { get; set; }
        public decimal VolumeRatio { get; set; }
        public decimal MarketCap { get; set; }
        public decimal FloatMarketCap { get; set; }
        public decimal Pe { get; set; }
        public decimal Pb { get; set; }
        public DateTime QuoteTime { get; set; }
        /// <summary>
        /// Five levels each, best first: Bids[0] is 买一 and Asks[0] is 卖一.
        /// </summary>
        public List<QuoteLevel> Bids { get; set; } = new List<QuoteLevel>();
        public List<QuoteLevel> Asks { get; set; } = new List<QuoteLevel>();
        public string Error { get; set; }
        public bool IsError { get { return !string.IsNullOrEmpty(Error); } }
    }

    public sealed class QuoteLevel
    {
        public decimal Price { get; set; }
        public decimal Volume { get; set; }
    }
}
