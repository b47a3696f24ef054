/*
 * Fetches candlestick series for a symbol from remote quote services and returns them as Candle
 * lists trimmed to the requested count. GetPeriodAsync is the entry point: it checks the period,
 * sends symbols that SymbolNormalizer.IsGold accepts to GetGoldDailyAsync and builds weekly or
 * monthly bars from those daily rows, and parses other symbols from a JSON response keyed by
 * symbol and period. Both paths share one MarketHttpClient, which Dispose releases, one
 * serializer, and TryDecimal for invariant-culture number parsing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AStockFloatWatch
{
    public sealed class KlineService : System.IDisposable
    {
        private readonly MarketHttpClient _http = new MarketHttpClient();
        /// <summary>
        /// Long histories can exceed the serializer's default length limit, so the limit is set to
        /// int.MaxValue.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public async Task<List<Candle>> GetDailyAsync(string symbol, int count) { return await GetPeriodAsync(symbol, "day", count); }
        public async Task<List<Candle>> GetPeriodAsync(string symbol, string period, int count)
        {
            // Only day, week and month are accepted, and an invalid period throws before any
            // request is made.
            if (period != "day" && period != "week" && period != "month") throw new System.ArgumentException("K 线周期无效");
            if (SymbolNormalizer.IsGold(symbol)) {
                // Weekly and monthly bars are built from 1200 daily rows whatever the count, so
                // they cover at most that span.
                var returnedDailyCandles = await GetGoldDailyAsync(period == "day" ? count : 1200);
                if (period == "day") return returnedDailyCandles;
                // The week key is that week's Monday: Sunday (0) goes back (0+6)%7 = 6 days and
                // Wednesday (3) goes back 2. Each group gives one bar with its last date and
                // close, its first open, its extremes and its summed volume, so First and Last
                // follow the input order.
                var aggregatedCandles = returnedDailyCandles.GroupBy(c => period == "week" ? c.Date.Date.AddDays(-(((int)c.Date.DayOfWeek + 6) % 7)) : new System.DateTime(c.Date.Year, c.Date.Month, 1))
                    .Select(g => new Candle { Date = g.Last().Date, Open = g.First().Open, Close = g.Last().Close, High = g.Max(c=>c.High), Low = g.Min(c=>c.Low), Volume = g.Sum(c=>c.Volume) }).ToList();
                return aggregatedCandles.Skip(System.Math.Max(0, aggregatedCandles.Count - count)).ToList();
            }
            // The count is formatted with the invariant culture so the query never carries locale
            // digits or separators.
            string url = "https://web.ifzq.gtimg.cn/appstock/app/fqkline/get?param=" + symbol + "," + period + ",,," + count.ToString(CultureInfo.InvariantCulture) + ",qfq";
            string json = await _http.GetTextAsync(url, "UTF-8", "https://gu.qq.com/");
            var root = _json.DeserializeObject(json) as Dictionary<string,object>;
            if (root == null || !root.ContainsKey("data")) throw new System.Exception("K线数据格式不正确");
            var data = root["data"] as Dictionary<string,object>; if (data == null || !data.ContainsKey(symbol)) throw new System.Exception("该品种暂无K线数据");
            var item = data[symbol] as Dictionary<string,object>; if (item == null) throw new System.Exception("该品种暂无K线数据");
            // The qfq-prefixed key is preferred and the bare period key is the fallback; a value
            // that is not an object[] becomes null and throws.
            var rows = (item.ContainsKey("qfq" + period) ? item["qfq" + period] : item.ContainsKey(period) ? item[period] : null) as object[];
            if (rows == null) throw new System.Exception("该品种暂无K线数据");
            var candles = new List<Candle>();
            foreach (var value in rows)
            {
                var row = value as object[];
                // Rows read as date, open, close, high, low and an optional volume; short or
                // unparsable rows are skipped, and the method throws only if none survive.
                if (row != null && row.Length >= 5)
                {
                    System.DateTime date; decimal open, close, high, low;
                    if (System.DateTime.TryParse(System.Convert.ToString(row[0], CultureInfo.InvariantCulture), out date) && TryDecimal(row[1], out open) && TryDecimal(row[2], out close) && TryDecimal(row[3], out high) && TryDecimal(row[4], out low))
                    {
                        // A missing or unparsable volume leaves 0, because a failed
                        // decimal.TryParse sets its out value to zero.
                        decimal volume; TryDecimal(row.Length > 5 ? row[5] : 0, out volume);
                        candles.Add(new Candle { Date = date, Open = open, Close = close, High = high, Low = low, Volume = volume });
                    }
                }
            }
            if (candles.Count == 0) throw new System.Exception("该品种暂无K线数据");
            // Rows are sorted by date and only the newest count are kept.
            return candles.OrderBy(c=>c.Date).Skip(System.Math.Max(0, candles.Count - count)).ToList();
        }

        private async Task<List<Candle>> GetGoldDailyAsync(int count)
        {
            string url = "https://stock2.finance.sina.com.cn/futures/api/jsonp.php/var%20XAU=/GlobalFuturesService.getGlobalFuturesDailyKLine?symbol=XAU";
            string text = await _http.GetTextAsync(url, "UTF-8", "https://finance.sina.com.cn/");
            // The array is cut out of its script wrapper from the first '[' to the last ']' before
            // parsing.
            int first = text.IndexOf('['), last = text.LastIndexOf(']');
            if (first < 0 || last <= first) throw new System.Exception("伦敦金K线数据格式不正确");
            var rows = _json.DeserializeObject(text.Substring(first, last - first + 1)) as object[];
            if (rows == null) throw new System.Exception("伦敦金暂无K线数据");
            var candles = new List<Candle>();
            foreach (var value in rows)
            {
                var row = value as Dictionary<string,object>;
                System.DateTime date; decimal open, close, high, low;
                // Each row must have date, open, close, high and low keys, because the indexer
                // throws if one is absent; values that fail to parse only skip the row.
                if (row != null && System.DateTime.TryParse(System.Convert.ToString(row["date"], CultureInfo.InvariantCulture), out date) && TryDecimal(row["open"], out open) && TryDecimal(row["close"], out close) && TryDecimal(row["high"], out high) && TryDecimal(row["low"], out low))
                    candles.Add(new Candle { Date = date, Open = open, Close = close, High = high, Low = low });
            }
            if (candles.Count == 0) throw new System.Exception("伦敦金暂无K线数据");
            // Rows keep their response order here, and the last count of them are returned.
            return candles.Skip(System.Math.Max(0, candles.Count - count)).ToList();
        }

        /// <summary>
        /// Values are turned into strings first, so boxed numbers and text both parse;
        /// NumberStyles.Any with the invariant culture accepts forms such as "1,234.5".
        /// </summary>
        private static bool TryDecimal(object value, out decimal number) { return decimal.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number); }
        public void Dispose() { _http.Dispose(); }
    }
}
