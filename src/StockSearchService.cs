/*
 * Security search turns a keyword into a list of Shanghai and Shenzhen securities, plus a directly
 * typed symbol, using the public Tencent smartbox search. SearchAsync fetches the GBK-encoded
 * reply, splits it into records and fields, and keeps only sh/sz six-digit codes of known security
 * kinds. It then puts the symbol produced by SymbolNormalizer.Normalize in front when the search
 * did not return it. SymbolNormalizer also converts symbols for the quote feed and detects the
 * gold symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AStockFloatWatch
{
    public sealed class StockSearchService : IDisposable
    {
        private readonly MarketHttpClient _http = new MarketHttpClient();
        /// <summary>
        /// The result never exceeds 50 entries and holds no two symbols that differ only in case. A
        /// blank keyword returns an empty list without a request.
        /// </summary>
        public async Task<List<SearchResult>> SearchAsync(string keyword)
        {
            var results = new List<SearchResult>();
            if (string.IsNullOrWhiteSpace(keyword)) return results;
            string raw = keyword.Trim();
            try
            {
                string text = await _http.GetTextAsync(
                    "https://smartbox.gtimg.cn/s3/?q=" + Uri.EscapeDataString(raw) + "&t=all",
                    "GBK",
                    "https://finance.qq.com/");
                // The reply is a script assignment. The greedy match takes everything from the
                // first =" to the last quote, and Unescape then turns escaped sequences into real
                // characters.
                var match = Regex.Match(text, "=\\\"(?<value>.*)\\\"", RegexOptions.Singleline);
                if (match.Success)
                {
                    string value = Regex.Unescape(match.Groups["value"].Value);
                    foreach (string part in value.Split(new[] { '^' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Each '^'-separated record is split on '~' as market, code, name, an
                        // unused field and kind. Records with fewer than three fields are skipped,
                        // and a missing kind defaults to a generic type.
                        var fields = part.Split('~');
                        if (fields.Length < 3) continue;
                        string market = fields[0].Trim().ToLowerInvariant();
                        string code = fields[1].Trim();
                        string name = fields[2].Trim();
                        string kind = fields.Length > 4 ? fields[4].Trim() : "证券";
                        if (market != "sh" && market != "sz") continue;
                        if (!Regex.IsMatch(code, "^\\d{6}$")) continue;
                        string upperKind = kind.ToUpperInvariant();
                        // Only records whose kind names a fund, ETF, LOF, stock or index (in Latin
                        // or Chinese) are kept.
                        if (!(upperKind.Contains("ETF") || upperKind.Contains("LOF") ||
                              upperKind.Contains("GP") || upperKind.Contains("ZS") ||
                              upperKind.Contains("FUND") || kind.Contains("基金") ||
                              kind.Contains("股票") || kind.Contains("指数")))
                            continue;
                        results.Add(new SearchResult
                        {
                            Symbol = market + code,
                            Code = code,
                            Name = name,
                            Type = string.IsNullOrEmpty(kind) ? "证券" : kind
                        });
                    }
                }
            }
            catch { }
            // Typing "600519" normalises to "sh600519". If the search already returned it, nothing
            // is inserted. Otherwise a direct-add entry with code "600519" goes first.
            string normalized = SymbolNormalizer.Normalize(raw);
            if (normalized != null && !results.Any(r => string.Equals(r.Symbol, normalized, StringComparison.OrdinalIgnoreCase)))
                results.Insert(0, new SearchResult
                {
                    Symbol = normalized,
                    Code = normalized == "hf_xau" ? "XAU" : normalized.Substring(2),
                    Name = normalized == "hf_xau" ? "伦敦金（现货黄金）" : "直接添加 " + normalized,
                    Type = normalized == "hf_xau" ? "贵金属" : GuessType(normalized)
                });
            // GroupBy keeps the first entry of each symbol in its original order, so the inserted
            // direct entry stays first.
            return results.GroupBy(r => r.Symbol, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Take(50)
                .ToList();
        }
        private static string GuessType(string symbol)
        {
            // Character 2 is the code's first digit. For example, "sz159915" has '1' and counts as
            // a fund or ETF.
            if (symbol.Length >= 3 && (symbol[2] == '5' || symbol[2] == '1')) return "ETF/基金";
            return "股票/指数";
        }
        public void Dispose() { _http.Dispose(); }
    }
    public static class SymbolNormalizer
    {
        private static readonly Regex Full = new Regex("^(sh|sz)\\d{6}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex Dot = new Regex("^(?<code>\\d{6})\\.(?<market>sh|sz)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Input is lowercased with spaces removed. "600000.SH" becomes "sh600000", and a bare
        /// "000001" becomes "sz000001" because only codes starting with 5, 6 or 9 are given "sh".
        /// Gold aliases map to "hf_xau", and anything else returns null.
        /// </summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string value = raw.Trim().ToLowerInvariant().Replace(" ", "");
            if (value == "xau" || value == "xauusd" || value == "gold" || value == "hf_xau")
                return "hf_xau";
            if (Full.IsMatch(value)) return value;
            Match match = Dot.Match(value);
            if (match.Success) return match.Groups["market"].Value.ToLowerInvariant() + match.Groups["code"].Value;
            if (Regex.IsMatch(value, "^\\d{6}$"))
            {
                char first = value[0];
                return first == '5' || first == '6' || first == '9' ? "sh" + value : "sz" + value;
            }
            return null;
        }
        public static string ToTencent(string normalized)
        {
            // Only the gold symbol changes, to "hf_XAU". Other symbols pass through unchanged.
            return string.Equals(normalized, "hf_xau", StringComparison.OrdinalIgnoreCase) ? "hf_XAU" : normalized;
        }
        public static bool IsGold(string normalized) { return string.Equals(normalized, "hf_xau", StringComparison.OrdinalIgnoreCase); }
    }
}
