using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AStockFloatWatch
{
    /// <summary>
    /// Quotes from the Tencent quote feed, one request for all symbols, and market breadth from the
    /// application's own server. Never throws for network or parse failures: symbols without data
    /// are left out of the result.
    /// </summary>
    public sealed class QuoteService : IDisposable
    {
        private readonly MarketHttpClient _http = new MarketHttpClient();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public async Task<List<Quote>> GetQuotesAsync(IEnumerable<string> symbols)
        {
            var quotes = new List<Quote>();
            List<string> requested = symbols.Select(SymbolNormalizer.Normalize).Where(s => s != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (requested.Count == 0) return quotes;
            try
            {
                string text = await _http.GetTextAsync("https://qt.gtimg.cn/q=" + string.Join(",", requested.Select(SymbolNormalizer.ToTencent)), "GBK", "https://gu.qq.com/");
                // Each symbol comes back as one line v_<symbol>="...";, empty when the feed has no
                // data for it.
                foreach (Match match in Regex.Matches(text, "v_(?<symbol>[A-Za-z_0-9]+)=\"(?<value>[^\"]*)\""))
                {
                    try
                    {
                        Quote quote = Parse(match.Groups["symbol"].Value.ToLowerInvariant(), match.Groups["value"].Value);
                        if (quote != null) quotes.Add(quote);
                    }
                    catch { }
                }
            }
            catch { }
            return quotes;
        }

        internal static Quote Parse(string symbol, string value)
        {
            if (SymbolNormalizer.IsGold(symbol))
            {
                // Gold: 0 price, 4 high, 5 low, 6 time, 7 previous close, 8 open, 12 date, 13 name.
                string[] g = value.Split(',');
                if (g.Length < 14 || Number(g[0]) <= 0) return null;
                var gold = new Quote { Symbol = symbol, Name = g[13], Price = Number(g[0]), High = Number(g[4]), Low = Number(g[5]), PrevClose = Number(g[7]), Open = Number(g[8]) };
                gold.Change = gold.Price - gold.PrevClose;
                gold.Percent = gold.PrevClose > 0 ? Math.Round(gold.Change / gold.PrevClose * 100, 2) : 0;
                DateTime goldTime;
                if (DateTime.TryParse(g[12] + " " + g[6], CultureInfo.InvariantCulture, DateTimeStyles.None, out goldTime)) gold.QuoteTime = goldTime;
                return gold;
            }
            string[] f = value.Split('~');
            if (f.Length < 50 || Number(f[3]) <= 0) return null;
            var quote = new Quote
            {
                Symbol = symbol, Name = f[1], Price = Number(f[3]), PrevClose = Number(f[4]), Open = Number(f[5]),
                Change = Number(f[31]), Percent = Number(f[32]), High = Number(f[33]), Low = Number(f[34]),
                TurnoverRate = Number(f[38]), Pe = Number(f[39]), FloatMarketCap = Number(f[44]), MarketCap = Number(f[45]),
                Pb = Number(f[46]), VolumeRatio = Number(f[49])
            };
            // 9–18 are five bids and 19–28 five asks, each as price then volume.
            for (int level = 0; level < 5; level++)
            {
                quote.Bids.Add(new QuoteLevel { Price = Number(f[9 + level * 2]), Volume = Number(f[10 + level * 2]) });
                quote.Asks.Add(new QuoteLevel { Price = Number(f[19 + level * 2]), Volume = Number(f[20 + level * 2]) });
            }
            DateTime time;
            if (DateTime.TryParseExact(f[30], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) quote.QuoteTime = time;
            return quote;
        }

        /// <summary>
        /// Advancing and declining counts from the application's own server; null when they cannot
        /// be read.
        /// </summary>
        public async Task<MarketBreadth> GetMarketBreadthAsync()
        {
            try
            {
                string baseUrl = new AuthStore().LoadConfiguration().serverBaseUrl;
                string text = await _http.GetTextAsync(new Uri(new Uri(baseUrl), "api/market/breadth").ToString(), "UTF-8", baseUrl);
                var root = _json.DeserializeObject(text) as Dictionary<string, object>;
                object raw;
                var data = root != null && root.TryGetValue("data", out raw) ? raw as Dictionary<string, object> : null;
                if (data == null) return null;
                var breadth = new MarketBreadth { UpCount = Convert.ToInt32(data["up"]), DownCount = Convert.ToInt32(data["down"]), FlatCount = Convert.ToInt32(data["flat"]), IsValid = true };
                // Limit counts stay null when the server leaves them out.
                if (data.TryGetValue("limitUp", out raw) && raw != null) breadth.LimitUpCount = Convert.ToInt32(raw);
                if (data.TryGetValue("limitDown", out raw) && raw != null) breadth.LimitDownCount = Convert.ToInt32(raw);
                if (data.TryGetValue("historical", out raw) && raw != null) breadth.IsHistorical = Convert.ToBoolean(raw);
                DateTime time;
                if (data.TryGetValue("time", out raw) && DateTime.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) breadth.UpdateTime = time;
                return breadth;
            }
            catch { return null; }
        }

        private static decimal Number(string text)
        {
            decimal value;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public void Dispose() { _http.Dispose(); }
    }
}
