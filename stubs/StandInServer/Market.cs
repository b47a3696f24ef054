// Stand-in for the market feeds (quote, search, minute, day, K-line and gold feeds): every answer
// is computed from the request and securities.tsv by a deterministic price path per symbol and day.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace StandIn
{
    public sealed class Security
    {
        public string Symbol, Name, Kind;
        public double PrevClose;
        public bool IsGold { get { return Kind == "GOLD"; } }
        public bool IsStock { get { return Kind == "GP-A"; } }
    }

    public sealed class Market
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public readonly List<Security> Securities;

        public Market(string dataPath)
        {
            Securities = File.ReadAllLines(dataPath, Encoding.UTF8).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('\t')).Select(f => new Security { Symbol = f[0], Name = f[1], Kind = f[2], PrevClose = double.Parse(f[3], Inv) }).ToList();
        }

        public Security Find(string symbol) { return Securities.FirstOrDefault(s => string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase)); }

        // ---- price paths -------------------------------------------------------------------
        // A-shares trade 240 minutes on weekdays; gold trades 1440 minutes every day.
        private static int Steps(Security s) { return s.IsGold ? 1440 : 240; }
        private static bool TradingDay(Security s, DateTime day) { return s.IsGold || (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday); }

        /// <summary>The session the feed shows now and how many of its minutes have passed.</summary>
        public DateTime CurrentDay(Security s, out int minutesPassed)
        {
            DateTime now = DateTime.Now;
            DateTime day = now.Date;
            if (s.IsGold) { minutesPassed = Math.Max(1, (int)(now - day).TotalMinutes); return day; }
            int clock = now.Hour * 60 + now.Minute;
            if (TradingDay(s, day) && clock >= 9 * 60 + 30)
            {
                minutesPassed = clock <= 11 * 60 + 30 ? clock - (9 * 60 + 30) : clock < 13 * 60 ? 120 : Math.Min(240, 120 + clock - 13 * 60);
                return day;
            }
            do day = day.AddDays(-1); while (!TradingDay(s, day));
            minutesPassed = 240;
            return day;
        }

        /// <summary>Multipliers of the day's previous close, one per minute plus the open at index 0.</summary>
        private static double[] Walk(Security s, DateTime day)
        {
            var random = new Random(Seed(s.Symbol + day.ToString("yyyyMMdd", Inv)));
            int steps = Steps(s);
            double sigma = s.Kind == "ZS" || s.IsGold ? 0.0005 : s.Kind == "ETF" ? 0.0009 : 0.0016;
            if (s.IsGold) sigma /= 2.4;
            double drift = (random.NextDouble() - 0.5) * sigma * 0.05;
            var f = new double[steps + 1];
            f[0] = 1 + (random.NextDouble() - 0.5) * sigma * 6;
            for (int i = 1; i <= steps; i++) f[i] = Math.Max(0.905, Math.Min(1.095, f[i - 1] * (1 + drift + (random.NextDouble() - 0.5) * 2 * sigma)));
            return f;
        }

        private static int Seed(string text) { unchecked { int h = 17; foreach (char c in text) h = h * 31 + c; return h; } }

        private static double Round(Security s, double v) { return Math.Round(v, s.Kind == "ETF" ? 3 : 2); }

        /// <summary>Closes of up to count trading days ending with the current one, oldest first.</summary>
        public List<DayBar> Days(Security s, int count)
        {
            int passed;
            DateTime day = CurrentDay(s, out passed);
            var bars = new List<DayBar>();
            double prev = s.PrevClose;
            bars.Add(Bar(s, day, prev, passed));
            // Walking back: the close before a day is that day's previous close.
            while (bars.Count < count)
            {
                do day = day.AddDays(-1); while (!TradingDay(s, day));
                double close = prev;
                prev = close / Walk(s, day)[Steps(s)];
                bars.Add(Bar(s, day, prev, Steps(s)));
            }
            bars.Reverse();
            return bars;
        }

        public sealed class DayBar
        {
            public DateTime Date;
            public double PrevClose, Open, High, Low, Close;
            public List<double> Prices = new List<double>();
            public List<long> Volumes = new List<long>();
        }

        private static DayBar Bar(Security s, DateTime day, double prevClose, int passed)
        {
            double[] f = Walk(s, day);
            var random = new Random(Seed("v" + s.Symbol + day.ToString("yyyyMMdd", Inv)));
            var bar = new DayBar { Date = day, PrevClose = Round(s, prevClose) };
            for (int i = 0; i <= passed; i++)
            {
                bar.Prices.Add(Round(s, prevClose * f[i]));
                bar.Volumes.Add(s.IsGold ? 0 : (long)(200 + random.Next(2000) * (s.Kind == "ZS" ? 500 : 1)));
            }
            bar.Open = bar.Prices[0];
            bar.Close = bar.Prices.Last();
            bar.High = bar.Prices.Max();
            bar.Low = bar.Prices.Min();
            return bar;
        }

        public DayBar Day(Security s, DateTime date) { return Days(s, 400).FirstOrDefault(b => b.Date == date.Date); }

        /// <summary>Clock time of minute index i (0 is the open) of a session.</summary>
        public static DateTime MinuteTime(Security s, DateTime day, int i)
        {
            if (s.IsGold) return day.AddMinutes(i);
            return day.AddMinutes(i <= 120 ? 9 * 60 + 30 + i : 13 * 60 + (i - 120));
        }

        // ---- feeds --------------------------------------------------------------------------
        private static string Tencent(string symbol) { return symbol == "hf_xau" ? "hf_XAU" : symbol; }

        /// <summary>qt.gtimg.cn/q=: one v_ line per asked symbol, empty for unknown ones.</summary>
        public string Quotes(string list)
        {
            var text = new StringBuilder();
            foreach (string asked in list.Split(',').Where(x => x.Length > 0))
            {
                Security s = Find(asked);
                text.Append("v_").Append(asked).Append("=\"").Append(s == null ? "" : QuoteLine(s)).Append("\";\n");
            }
            return text.ToString();
        }

        private string QuoteLine(Security s)
        {
            DayBar bar = Days(s, 1)[0];
            int passed = bar.Prices.Count - 1;
            DateTime time = MinuteTime(s, bar.Date, passed);
            double price = bar.Close, change = price - bar.PrevClose, percent = change / bar.PrevClose * 100;
            if (s.IsGold)
                return string.Join(",", F(price), F(percent), F(price - 0.3), F(price + 0.3), F(bar.High), F(bar.Low), time.ToString("HH:mm:ss", Inv), F(bar.PrevClose), F(bar.Open), "0", "0", "0", bar.Date.ToString("yyyy-MM-dd", Inv), s.Name);
            long volume = bar.Volumes.Sum();
            double tick = s.Kind == "ETF" ? 0.001 : 0.01;
            var f = new string[50];
            f[0] = s.Symbol.StartsWith("sh") ? "1" : "51"; f[1] = s.Name; f[2] = s.Symbol.Substring(2); f[3] = F(price); f[4] = F(bar.PrevClose); f[5] = F(bar.Open);
            f[6] = volume.ToString(Inv); f[7] = (volume / 2).ToString(Inv); f[8] = (volume - volume / 2).ToString(Inv);
            bool depth = s.Kind != "ZS";
            for (int level = 0; level < 5; level++)
            {
                f[9 + level * 2] = depth ? F(Round(s, price - tick * (level + 1))) : "0.00"; f[10 + level * 2] = depth ? (100 + Seed(s.Symbol + "b" + level) % 900 + 900).ToString(Inv) : "0";
                f[19 + level * 2] = depth ? F(Round(s, price + tick * (level + 1))) : "0.00"; f[20 + level * 2] = depth ? (100 + Seed(s.Symbol + "a" + level) % 900 + 900).ToString(Inv) : "0";
            }
            f[29] = ""; f[30] = time.ToString("yyyyMMddHHmmss", Inv); f[31] = F(Round(s, change)); f[32] = F(Math.Round(percent, 2)); f[33] = F(bar.High); f[34] = F(bar.Low);
            f[35] = F(price) + "/" + volume + "/" + F(volume * price * 100); f[36] = f[6]; f[37] = F(Math.Round(volume * price / 100, 2));
            double shares = 10 + Seed(s.Symbol) % 190; // 亿股
            f[38] = s.IsStock ? F(Math.Round(volume * 100 / (shares * 1e8) * 100, 2)) : "";
            f[39] = s.IsStock ? F(Math.Round(price / Math.Max(0.1, bar.PrevClose / 12), 2)) : "";
            f[40] = ""; f[41] = f[33]; f[42] = f[34]; f[43] = F(Math.Round((bar.High - bar.Low) / bar.PrevClose * 100, 2));
            f[44] = s.IsStock ? F(Math.Round(price * shares * 0.8, 2)) : ""; f[45] = s.IsStock ? F(Math.Round(price * shares, 2)) : "";
            f[46] = s.IsStock ? F(Math.Round(price / Math.Max(0.1, bar.PrevClose / 1.6), 2)) : "";
            f[47] = F(Round(s, bar.PrevClose * 1.1)); f[48] = F(Round(s, bar.PrevClose * 0.9)); f[49] = F(Math.Round(0.6 + (Seed(s.Symbol + bar.Date.Day) & 0xff) / 200.0, 2));
            return string.Join("~", f);
        }

        /// <summary>smartbox.gtimg.cn/s3/?q=: entries whose code or name holds the keyword.</summary>
        public string Search(string keyword)
        {
            keyword = keyword.Trim();
            var hits = Securities.Where(s => !s.IsGold && keyword.Length > 0 && (s.Symbol.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 || s.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(s => s.Symbol.Substring(0, 2) + "~" + s.Symbol.Substring(2) + "~" + s.Name + "~" + s.Symbol.Substring(2) + "~" + s.Kind);
            return "v_hint=\"" + string.Join("^", hits) + "\";";
        }

        private static string MinuteRows(Security s, DayBar bar)
        {
            var rows = new List<string>();
            long cumulative = 0; double amount = 0;
            for (int i = 0; i < bar.Prices.Count; i++)
            {
                cumulative += bar.Volumes[i]; amount += bar.Volumes[i] * 100.0 * bar.Prices[i];
                rows.Add("\"" + MinuteTime(s, bar.Date, i).ToString("HHmm", Inv) + " " + F(bar.Prices[i]) + " " + cumulative + " " + F(Math.Round(amount, 2)) + "\"");
            }
            return "[" + string.Join(",", rows) + "]";
        }

        /// <summary>web.ifzq.gtimg.cn/appstock/app/minute/query: the current session.</summary>
        public string MinuteQuery(string symbol)
        {
            Security s = Find(symbol);
            if (s == null || s.IsGold) return "{\"code\":0,\"data\":{}}";
            DayBar bar = Days(s, 1)[0];
            return "{\"code\":0,\"data\":{\"" + s.Symbol + "\":{\"data\":{\"data\":" + MinuteRows(s, bar) + ",\"date\":\"" + bar.Date.ToString("yyyyMMdd", Inv) + "\"},\"qt\":{\"" + s.Symbol + "\":[\"" + QuoteLine(s).Replace("~", "\",\"") + "\"]}}}}";
        }

        /// <summary>web.ifzq.gtimg.cn/appstock/app/day/query: the last five sessions, newest first.</summary>
        public string DayQuery(string symbol)
        {
            Security s = Find(symbol);
            if (s == null || s.IsGold) return "{\"code\":0,\"data\":{}}";
            var days = Days(s, 5); days.Reverse();
            return "{\"code\":0,\"data\":{\"" + s.Symbol + "\":{\"data\":[" + string.Join(",", days.Select(b => "{\"date\":\"" + b.Date.ToString("yyyyMMdd", Inv) + "\",\"prec\":\"" + F(b.PrevClose) + "\",\"data\":" + MinuteRows(s, b) + "}")) + "]}}}";
        }

        /// <summary>web.ifzq.gtimg.cn/appstock/app/fqkline/get?param=symbol,period,,,count,qfq.</summary>
        public string Kline(string param)
        {
            string[] p = param.Split(',');
            Security s = Find(p[0]);
            int count = p.Length > 4 ? int.Parse(p[4], Inv) : 60;
            if (s == null || s.IsGold) return "{\"code\":0,\"data\":{}}";
            List<Candle> candles = Candles(s, p[1], count);
            string rows = string.Join(",", candles.Select(c => "[\"" + c.Date.ToString("yyyy-MM-dd", Inv) + "\",\"" + F(c.Open) + "\",\"" + F(c.Close) + "\",\"" + F(c.High) + "\",\"" + F(c.Low) + "\",\"" + c.Volume + "\"]"));
            return "{\"code\":0,\"data\":{\"" + s.Symbol + "\":{\"qfq" + p[1] + "\":[" + rows + "]}}}";
        }

        public sealed class Candle { public DateTime Date; public double Open, High, Low, Close; public long Volume; }

        private List<Candle> Candles(Security s, string period, int count)
        {
            int days = period == "week" ? count * 5 + 5 : period == "month" ? count * 22 + 22 : count;
            var groups = Days(s, days).GroupBy(b => period == "week" ? b.Date.AddDays(-(((int)b.Date.DayOfWeek + 6) % 7)) : period == "month" ? new DateTime(b.Date.Year, b.Date.Month, 1) : b.Date);
            var candles = groups.Select(g => new Candle { Date = g.Last().Date, Open = g.First().Open, Close = g.Last().Close, High = g.Max(b => b.High), Low = g.Min(b => b.Low), Volume = g.Sum(b => b.Volumes.Sum()) }).ToList();
            return candles.Skip(Math.Max(0, candles.Count - count)).ToList();
        }

        /// <summary>The program's own api/market/minutes: one session's points, today's by default.</summary>
        public Dictionary<string, object> Minutes(string symbol, string date)
        {
            Security s = Find(symbol);
            if (s == null || s.IsGold) return null;
            DayBar bar;
            if (string.IsNullOrEmpty(date)) bar = Days(s, 1)[0];
            else { DateTime day; if (!DateTime.TryParseExact(date, "yyyy-MM-dd", Inv, DateTimeStyles.None, out day)) return null; bar = Day(s, day); }
            if (bar == null) return null;
            var points = new List<object>();
            double value = 0; long volume = 0;
            for (int i = 0; i < bar.Prices.Count; i++)
            {
                value += bar.Prices[i] * bar.Volumes[i]; volume += bar.Volumes[i];
                points.Add(new Dictionary<string, object> { { "time", MinuteTime(s, bar.Date, i).ToString("HH:mm", Inv) }, { "price", bar.Prices[i] }, { "averagePrice", Math.Round(value / volume, 3) }, { "volume", bar.Volumes[i] } });
            }
            return new Dictionary<string, object> { { "date", bar.Date.ToString("yyyy-MM-dd", Inv) }, { "prevClose", bar.PrevClose }, { "averageEstimated", false }, { "intervalMinutes", 1 }, { "points", points } };
        }

        /// <summary>The program's own api/market/breadth: counts over the stocks in the file.</summary>
        public Dictionary<string, object> Breadth()
        {
            int up = 0, down = 0, flat = 0, limitUp = 0, limitDown = 0;
            DateTime day = DateTime.MinValue, time = DateTime.MinValue;
            foreach (Security s in Securities.Where(x => x.IsStock))
            {
                DayBar bar = Days(s, 1)[0];
                day = bar.Date; time = MinuteTime(s, bar.Date, bar.Prices.Count - 1);
                double percent = (bar.Close - bar.PrevClose) / bar.PrevClose * 100;
                if (bar.Close > bar.PrevClose) up++; else if (bar.Close < bar.PrevClose) down++; else flat++;
                if (percent >= 9.9) limitUp++;
                if (percent <= -9.9) limitDown++;
            }
            return new Dictionary<string, object> { { "up", up }, { "down", down }, { "flat", flat }, { "limitUp", limitUp }, { "limitDown", limitDown }, { "time", time.ToString("yyyy-MM-dd HH:mm:ss", Inv) }, { "historical", day != DateTime.Today } };
        }

        /// <summary>Gold minute line, wrapped in the script assignment the feed uses.</summary>
        public string GoldMinutes()
        {
            Security s = Securities.First(x => x.IsGold);
            DayBar bar = Days(s, 1)[0];
            var rows = new List<string>();
            double sum = 0;
            for (int i = 0; i < bar.Prices.Count; i++)
            {
                sum += bar.Prices[i];
                string time = MinuteTime(s, bar.Date, i).ToString("HH:mm", Inv), avg = F(Math.Round(sum / (i + 1), 2));
                rows.Add(i == 0 ? "[\"" + bar.Date.ToString("yyyy-MM-dd", Inv) + "\",\"" + F(bar.PrevClose) + "\",\"0\",\"0\",\"" + time + "\",\"" + F(bar.Prices[i]) + "\",\"0\",\"0\",\"" + avg + "\"]"
                    : "[\"" + time + "\",\"" + F(bar.Prices[i]) + "\",\"0\",\"0\",\"" + avg + "\"]");
            }
            return "var XAU=({\"result\":{\"status\":{\"code\":0},\"data\":{\"minLine_1d\":[" + string.Join(",", rows) + "]}}});";
        }

        /// <summary>Gold daily bars, oldest first, wrapped in a script assignment.</summary>
        public string GoldDaily()
        {
            Security s = Securities.First(x => x.IsGold);
            var rows = Days(s, 1500).Select(b => "{\"date\":\"" + b.Date.ToString("yyyy-MM-dd", Inv) + "\",\"open\":\"" + F(b.Open) + "\",\"high\":\"" + F(b.High) + "\",\"low\":\"" + F(b.Low) + "\",\"close\":\"" + F(b.Close) + "\",\"volume\":\"0\"}");
            return "var XAU=([" + string.Join(",", rows) + "]);";
        }

        private static string F(double v) { return v.ToString("0.00###", Inv); }
    }
}
