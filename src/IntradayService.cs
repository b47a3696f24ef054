/*
 * Builds a single-day minute price series for a symbol, with previous close, per-minute volume and
 * average price, from several JSON endpoints tried in a fixed order. For the current day the order
 * is a separate gold feed, then the application server, then a multi-day vendor endpoint, then a
 * single-day vendor endpoint. Historical requests use only the server and then the multi-day
 * endpoint. Every successful path ends in CompleteAverage, which filters session minutes and fills
 * missing averages from cumulative volume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AStockFloatWatch
{
    /// <summary>
    /// Owns one HTTP client and one serializer for its lifetime, and both are shared by every fetch
    /// method, so callers should dispose the service once they stop requesting data.
    /// </summary>
    public sealed class IntradayService : IDisposable
    {
        private readonly MarketHttpClient _http = new MarketHttpClient();
        /// <summary>
        /// Raising MaxJsonLength keeps the serializer from throwing on minute payloads larger than
        /// its default size limit.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Each of the first two sources swallows any exception, including missing-key errors, so
        /// only a failure of the last source reaches the caller. fallbackPrevClose is used only by
        /// the gold path and by the last source, and only until a real previous close is parsed.
        /// </summary>
        public async Task<IntradayData> GetIntradayAsync(string symbol, decimal fallbackPrevClose)
        {
            if (SymbolNormalizer.IsGold(symbol))
            {
                return await GetGoldIntradayAsync(fallbackPrevClose);
            }
            try
            {
                return await GetFromApiAsync(symbol, null);
            }
            catch
            {
                // Use the application API first, then the direct vendor fallbacks.
            }
            try
            {
                return await GetRecentSourceIntradayAsync(symbol, null);
            }
            catch
            {
                // Tencent remains a final fallback only.
            }
            // Last source, a single-day minute query keyed by the raw symbol, whose response nests
            // the rows under data, then the symbol, then data, then data again.
            string url = "https://web.ifzq.gtimg.cn/appstock/app/minute/query?code=" + symbol;
            string text = await _http.GetTextAsync(url, "UTF-8", "https://gu.qq.com/");
            var root = _json.DeserializeObject(text) as Dictionary<string, object>;
            var data = root != null && root.ContainsKey("data") ? root["data"] as Dictionary<string, object> : null;
            var item = data != null && data.ContainsKey(symbol) ? data[symbol] as Dictionary<string, object> : null;
            if (item == null)
            {
                throw new Exception("暂无分时数据");
            }
            var minuteData = item.ContainsKey("data") ? item["data"] as Dictionary<string, object> : null;
            var rows = minuteData != null && minuteData.ContainsKey("data") ? minuteData["data"] as object[] : null;
            if (rows == null)
            {
                throw new Exception("暂无分时数据");
            }

            var result = new IntradayData { Symbol = symbol, PrevClose = fallbackPrevClose, Date = DateTime.Today };
            // Rows carry only a time of day, so the day comes from the payload's own date field,
            // or from today's date when that field is absent.
            string date = minuteData.ContainsKey("date") ? Convert.ToString(minuteData["date"], CultureInfo.InvariantCulture) : DateTime.Today.ToString("yyyyMMdd");
            DateTime parsedDateOnly;
            if (DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDateOnly)) result.Date = parsedDateOnly;
            var qt = item.ContainsKey("qt") ? item["qt"] as Dictionary<string, object> : null;
            var qtRow = qt != null && qt.ContainsKey(symbol) ? qt[symbol] as object[] : null;
            decimal realPrevClose;
            // Element 4 of the quote row replaces the fallback previous close, but only when it
            // parses and is positive.
            if (qtRow != null && qtRow.Length > 4 && TryObjectDecimal(qtRow[4], out realPrevClose) && realPrevClose > 0) result.PrevClose = realPrevClose;
            decimal previousCumulativeVolume = 0;

            foreach (var raw in rows)
            {
                // Each row is a space-separated string holding time, price, cumulative volume and
                // cumulative amount, and rows with fewer than two fields are skipped.
                string[] parts = Convert.ToString(raw, CultureInfo.InvariantCulture).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                DateTime time;
                decimal price;
                if (!DateTime.TryParseExact(date + parts[0], "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time) ||
                    !decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out price)) continue;
                decimal cumulativeVolume; decimal.TryParse(parts.Length > 2 ? parts[2] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out cumulativeVolume);
                decimal cumulativeAmount; decimal.TryParse(parts.Length > 3 ? parts[3] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out cumulativeAmount);
                // The amount is divided by volume times 100. For example, an amount of 1,000,000
                // and a volume of 1,000 give 1,000,000 / 100,000 = 10.
                decimal average = cumulativeVolume > 0 ? cumulativeAmount / (cumulativeVolume * 100) : 0;
                // An average outside half to one and a half times the price is discarded as
                // inconsistent, and CompleteAverage later fills it. At a price of 10, only
                // averages from 5 to 15 are kept.
                if (average > 0 && (average < price * 0.5M || average > price * 1.5M)) average = 0;
                // Volumes arrive cumulative, so each minute takes the difference from the previous
                // row, for example 1,500 − 1,200 = 300. A drop in the cumulative total is clamped
                // to 0.
                decimal volume = Math.Max(0, cumulativeVolume - previousCumulativeVolume);
                previousCumulativeVolume = cumulativeVolume;
                result.Points.Add(new MinutePoint { Time = time, Price = price, AveragePrice = average, Volume = volume });
            }
            if (result.Points.Count == 0) throw new Exception("暂无分时数据");
            // When no positive previous close was found, the first minute's price stands in so
            // that change calculations have a nonzero base.
            if (result.PrevClose <= 0) result.PrevClose = result.Points[0].Price;
            return CompleteAverage(result);
        }

        /// <summary>
        /// Returns the minute trend for an explicit trading day.
        /// </summary>
        public async Task<IntradayData> GetHistoricalIntradayAsync(string symbol, DateTime selectedDate)
        {
            // Gold is rejected up front because its only feed returns the current session.
            if (SymbolNormalizer.IsGold(symbol)) throw new Exception("该品种暂不支持历史分时");
            try
            {
                // Prefer the application API.
                return await GetFromApiAsync(symbol, selectedDate);
            }
            catch
            {
                // Tencent remains a final fallback.
            }
            // Exceptions here propagate to the caller, since no further source is tried for a
            // historical day.
            return await GetRecentSourceIntradayAsync(symbol, selectedDate);
        }

        /// <summary>
        /// With a null date this returns the first day entry that has a parsable date and rows.
        /// With a date, only the entry whose date string matches exactly is used. Missing keys make
        /// the dictionary indexers throw.
        /// </summary>
        private async Task<IntradayData> GetRecentSourceIntradayAsync(string symbol, DateTime? selectedDate)
        {
            string url = "https://web.ifzq.gtimg.cn/appstock/app/day/query?code=" + symbol;
            string text = await _http.GetTextAsync(url, "UTF-8", "https://gu.qq.com/");
            var root = _json.DeserializeObject(text) as Dictionary<string, object>;
            var data = root == null ? null : root["data"] as Dictionary<string, object>;
            var item = data == null ? null : data[symbol] as Dictionary<string, object>;
            object[] days = item == null ? null : item["data"] as object[];
            if (days == null) throw new Exception("历史分时暂不可用");
            // Never search another exchange day here: an explicitly selected date must be the
            // requested date or unavailable.
            string expectedDate = selectedDate.HasValue ? selectedDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : null;

            foreach (object raw in days)
            {
                var day = raw as Dictionary<string, object>;
                if (day == null) continue;
                // Both sides of this comparison are yyyyMMdd strings, so a date in any other
                // format in the payload never matches.
                if (expectedDate != null && Convert.ToString(day["date"], CultureInfo.InvariantCulture) != expectedDate) continue;
                object[] rows = day["data"] as object[];
                if (rows == null) continue;
                string date = Convert.ToString(day["date"], CultureInfo.InvariantCulture);
                DateTime parsedDate;
                if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate)) continue;
                var result = new IntradayData { Symbol = symbol, Date = parsedDate.Date };
                // If prec fails to parse, PrevClose stays 0 and the first point's price fills it
                // below.
                decimal prevClose; TryObjectDecimal(day["prec"], out prevClose); result.PrevClose = prevClose;
                decimal previousCumulativeVolume = 0;
                foreach (object rowRaw in rows)
                {
                    string[] parts = Convert.ToString(rowRaw, CultureInfo.InvariantCulture).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    DateTime time; decimal price;
                    if (parts.Length < 2 || !DateTime.TryParseExact(date + parts[0], "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time) ||
                        !decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out price)) continue;
                    decimal cumulativeVolume; decimal.TryParse(parts.Length > 2 ? parts[2] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out cumulativeVolume);
                    decimal cumulativeAmount; decimal.TryParse(parts.Length > 3 ? parts[3] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out cumulativeAmount);
                    decimal average = cumulativeVolume > 0 ? cumulativeAmount / (cumulativeVolume * 100) : 0;
                    // Without the positive check used on the other path, a zero average also falls
                    // below half the price and stays 0. The result is the same.
                    if (average < price * 0.5M || average > price * 1.5M) average = 0;
                    result.Points.Add(new MinutePoint { Time = time, Price = price, AveragePrice = average, Volume = Math.Max(0, cumulativeVolume - previousCumulativeVolume) });
                    previousCumulativeVolume = cumulativeVolume;
                }
                // The first usable day decides the outcome. A matching day with no valid rows
                // throws instead of moving on to later entries.
                if (result.Points.Count == 0) throw new Exception("该日暂无分时数据");
                if (result.PrevClose <= 0) result.PrevClose = result.Points[0].Price;
                return CompleteAverage(result);
            }
            throw new Exception("该日期暂无可核验的历史分时数据");
        }

        /// <summary>
        /// Loads the minute trend from the application's own server.
        /// </summary>
        private async Task<IntradayData> GetFromApiAsync(string symbol, DateTime? selectedDate)
        {
            // The server address comes from the stored configuration on every call, so a
            // configuration change takes effect on the next request.
            string baseUrl = new AuthStore().LoadConfiguration().serverBaseUrl;
            string suffix = "api/market/minutes?symbol=" + Uri.EscapeDataString(symbol) +
                (selectedDate.HasValue ? "&date=" + selectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
            // The relative suffix is resolved against baseUrl with standard Uri rules. If baseUrl
            // lacks a trailing slash, its last path segment is replaced rather than extended.
            string text = await _http.GetTextAsync(new Uri(new Uri(baseUrl), suffix).ToString(), "UTF-8", baseUrl);
            var root = _json.DeserializeObject(text) as Dictionary<string, object>;
            object dataRaw;
            if (root == null || !root.TryGetValue("data", out dataRaw)) throw new Exception("历史分时数据格式不正确");
            var data = dataRaw as Dictionary<string, object>;
            object rawDate, pointsRaw;
            DateTime date;
            // The response date must parse in either format and, for historical requests, equal
            // the requested day. This keeps the server from substituting a nearby trading day.
            if (data == null || !data.TryGetValue("date", out rawDate) ||
                !DateTime.TryParseExact(Convert.ToString(rawDate, CultureInfo.InvariantCulture), new[] { "yyyy-MM-dd", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ||
                (selectedDate.HasValue && date.Date != selectedDate.Value.Date) ||
                !data.TryGetValue("points", out pointsRaw) || !(pointsRaw is object[] points))
            {
                throw new Exception("历史分时数据格式不正确");
            }

            var result = new IntradayData { Symbol = symbol, Date = date.Date };
            object raw; decimal converted;
            if (data.TryGetValue("prevClose", out raw) && TryObjectDecimal(raw, out converted)) result.PrevClose = converted;
            object average;
            if (data.TryGetValue("averageEstimated", out average)) result.AverageEstimated = Convert.ToBoolean(average);
            object interval; int convertedInterval;
            // An interval below 1 is raised to 1. Any coarser interval marks the averages as
            // estimated, because they are not true per-minute values.
            if (data.TryGetValue("intervalMinutes", out interval) && int.TryParse(Convert.ToString(interval, CultureInfo.InvariantCulture), out convertedInterval)) result.IntervalMinutes = Math.Max(1, convertedInterval);
            result.AverageEstimated = result.AverageEstimated || result.IntervalMinutes > 1;

            foreach (var itemRaw in points)
            {
                var item = itemRaw as Dictionary<string, object>;
                object time, price;
                DateTime parsedTime;
                // Point times may be HH:mm or HHmm and are joined to the response date. Points
                // with an unparsable time or price are skipped.
                if (item == null || !item.TryGetValue("time", out time) ||
                    !DateTime.TryParseExact(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + Convert.ToString(time, CultureInfo.InvariantCulture), new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd HHmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedTime) ||
                    !item.TryGetValue("price", out price) || !TryObjectDecimal(price, out converted)) continue;
                object avg, volume; decimal parsedAvg, parsedVolume;
                decimal averagePrice = item.TryGetValue("averagePrice", out avg) && TryObjectDecimal(avg, out parsedAvg) ? parsedAvg : 0;
                decimal volumeValue = item.TryGetValue("volume", out volume) && TryObjectDecimal(volume, out parsedVolume) ? parsedVolume : 0;
                result.Points.Add(new MinutePoint { Time = parsedTime, Price = converted, AveragePrice = averagePrice, Volume = volumeValue });
            }
            // Fewer than two points counts as no data, so the caller falls back to the next
            // source.
            if (result.Points.Count < 2) throw new Exception("该日暂无分时数据");
            if (result.PrevClose <= 0) result.PrevClose = result.Points[0].Price;
            return CompleteAverage(result);
        }


        /// <summary>
        /// The response carries a script-style wrapper, so the JSON is taken from the first opening
        /// brace to the last closing brace before deserializing.
        /// </summary>
        private async Task<IntradayData> GetGoldIntradayAsync(decimal fallbackPrevClose)
        {
            string url = "https://stock2.finance.sina.com.cn/futures/api/openapi.php/GlobalFuturesService.getGlobalFuturesMinLine?symbol=XAU&callback=var%20XAU=";
            string text = await _http.GetTextAsync(url, "UTF-8", "https://finance.sina.com.cn/");
            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');
            if (start < 0 || end <= start) throw new Exception("伦敦金分时数据格式不正确");
            var root = _json.DeserializeObject(text.Substring(start, end - start + 1)) as Dictionary<string, object>;
            var resultNode = root != null && root.ContainsKey("result") ? root["result"] as Dictionary<string, object> : null;
            var data = resultNode != null && resultNode.ContainsKey("data") ? resultNode["data"] as Dictionary<string, object> : null;
            object[] rows = data != null && data.ContainsKey("minLine_1d") ? data["minLine_1d"] as object[] : null;
            if (rows == null) throw new Exception("伦敦金暂无分时数据");
            // The symbol is fixed here so that CompleteAverage, through IsGold, skips the A-share
            // session filter for these points.
            var result = new IntradayData { Symbol = "hf_xau", PrevClose = fallbackPrevClose, Date = DateTime.Today };
            foreach (object raw in rows)
            {
                var row = raw as object[];
                if (row == null || row.Length < 5) continue;
                string ts = Convert.ToString(row[0], CultureInfo.InvariantCulture);
                DateTime time = DateTime.MinValue;
                decimal price = 0, avg = 0;
                // Rows come in two layouts. Dated rows take the time from element 9, or from the
                // date plus element 4, and the price from element 5. Undated rows take the time
                // from element 5, or from today plus the timestamp, and the price from element 1.
                if (ts.Contains("-"))
                {
                    // Dated rows carry the prior-session close in index 1.
                    decimal emittedPrevClose; if (TryObjectDecimal(row[1], out emittedPrevClose) && emittedPrevClose > 0) result.PrevClose = emittedPrevClose;
                    if ((row.Length > 9 && !DateTime.TryParse(Convert.ToString(row[9], CultureInfo.InvariantCulture), out time)) ||
                        (row.Length <= 9 && !DateTime.TryParse(ts + " " + Convert.ToString(row[4], CultureInfo.InvariantCulture), out time))) continue;
                    TryObjectDecimal(row.Length > 5 ? row[5] : row[1], out price);
                    TryObjectDecimal(row.Length > 8 ? row[8] : 0, out avg);
                }
                else
                {
                    if (row.Length > 5 && !DateTime.TryParse(Convert.ToString(row[5], CultureInfo.InvariantCulture), out time)) continue;
                    if (row.Length <= 5 && !DateTime.TryParse(DateTime.Today.ToString("yyyy-MM-dd") + " " + ts, out time)) continue;
                    TryObjectDecimal(row[1], out price); TryObjectDecimal(row.Length > 4 ? row[4] : 0, out avg);
                }
                // Rows with a non-positive price are dropped.
                if (price <= 0) continue;
                // Date is overwritten by each kept point, so the series ends up dated by its last
                // point.
                result.Date = time.Date;
                // Volume is always 0 here, so CompleteAverage never accumulates quantity for gold,
                // and averages missing from the feed stay 0.
                result.Points.Add(new MinutePoint { Time = time, Price = price, AveragePrice = avg, Volume = 0 });
            }
            if (result.Points.Count == 0) throw new Exception("伦敦金暂无分时数据");
            if (result.PrevClose <= 0) result.PrevClose = result.Points[0].Price;
            return CompleteAverage(result);
        }

        /// <summary>
        /// Runs after every source and mutates the passed object in place. It filters minutes first
        /// and then computes a running volume-weighted average over the points that remain.
        /// </summary>
        private static IntradayData CompleteAverage(IntradayData data)
        {
            // Gold keeps all exchange minutes. A-share symbols keep only actual trading minutes.
            if (!SymbolNormalizer.IsGold(data.Symbol)) data.Points.RemoveAll(p => { int t = p.Time.Hour * 100 + p.Time.Minute; return (t < 930 || t > 1130) && (t < 1300 || t > 1500); });
            decimal cumulativeValue = 0, cumulativeQuantity = 0;
            foreach (var point in data.Points)
            {
                // Negative volumes count as zero, so they never lower the running totals.
                cumulativeValue += point.Price * Math.Max(0M, point.Volume);
                cumulativeQuantity += Math.Max(0M, point.Volume);
                if (point.AveragePrice <= 0 && cumulativeQuantity > 0)
                {
                    // Only missing averages are filled, using all value and quantity up to this
                    // point. Prices 10 and 12 with volumes 100 and 300 give (1,000 + 3,600) / 400
                    // = 11.5. Filling any point marks the whole series as estimated.
                    point.AveragePrice = cumulativeValue / cumulativeQuantity;
                    data.AverageEstimated = true;
                }
            }
            return data;
        }

        /// <summary>
        /// A null value becomes an empty string and fails to parse, leaving number at 0.
        /// NumberStyles.Any also accepts thousands separators, signs and exponents.
        /// </summary>
        private static bool TryObjectDecimal(object value, out decimal number)
        {
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Only the HTTP client needs disposing, because the serializer holds no unmanaged
        /// resources.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }
}
