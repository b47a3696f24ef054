/*
 * Holds one symbol's intraday series for a day: previous close, timed points, a point interval
 * defaulting to one minute, and an estimated-average flag.
 */
using System;
using System.Collections.Generic;

namespace AStockFloatWatch {
public sealed class IntradayData {
    public string Symbol { get; set; }
    public DateTime Date { get; set; }
    public decimal PrevClose { get; set; }
    public bool AverageEstimated { get; set; }
    public List<MinutePoint> Points { get; set; }
    public int IntervalMinutes { get; set; } = 1;
    public IntradayData() { Points = new List<MinutePoint>(); }
}}
