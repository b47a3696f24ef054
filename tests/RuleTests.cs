/*
 * Exercises the program's rules through its public services and, with the Call and Field
 * reflection helpers from Ui, through private methods and form fields. The static constructor
 * touches World.Server, so the in-process server, both proxy variables and auth.config.json are
 * set up before any test runs. Tests that change proxy variables or the config file put them back
 * afterwards, because tests run one at a time and share that process-wide state. Form tests create
 * and drive controls on the one shared UI thread through Ui.Do, Type, Click and Post.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static AStockFloatWatch.Tests.Ui;

namespace AStockFloatWatch.Tests
{
    /// <summary>The rules, branches and error paths that the features rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Reading World.Server forces World's static constructor to run. That constructor starts
        /// the server, points http_proxy and https_proxy at it and writes auth.config.json.
        /// </summary>
        static RuleTests() { var server = World.Server; }

        [Fact]
        public void Symbols_normalise_by_market_prefix_dotted_form_gold_alias_or_not_at_all()
        {
            // Input is trimmed, and in these cases a bare six-digit code gets its market prefix.
            // An explicit "SH " prefix and a trailing ".SZ" suffix are both accepted and
            // lower-cased.
            Assert.Equal("sh600519", SymbolNormalizer.Normalize(" 600519 "));
            Assert.Equal("sz159915", SymbolNormalizer.Normalize("159915"));
            Assert.Equal("sh510300", SymbolNormalizer.Normalize("SH 510300"));
            Assert.Equal("sz000001", SymbolNormalizer.Normalize("000001.SZ"));
            Assert.Equal("hf_xau", SymbolNormalizer.Normalize("XAUUSD"));
            // A five-digit code gives null, so callers must handle a null result.
            Assert.Null(SymbolNormalizer.Normalize("60051"));
            Assert.Equal("hf_XAU", SymbolNormalizer.ToTencent("hf_xau"));
        }

        [Fact]
        public void Quotes_parse_every_field_and_leave_out_symbols_without_data()
        {
            using (var service = new QuoteService())
            {
                // sh600999 is requested but must be absent from the result, so a symbol without
                // data is dropped rather than returned as an empty quote. The other symbols keep
                // the request order.
                List<Quote> quotes = service.GetQuotesAsync(new[] { "sh600519", "hf_xau", "sh000001", "sh600999" }).Result;
                Assert.Equal(new[] { "sh600519", "hf_xau", "sh000001" }, quotes.Select(q => q.Symbol));
                Quote stock = quotes[0];
                Assert.Equal("贵州茅台", stock.Name);
                Assert.Equal(1512.30m, stock.PrevClose);
                // The stock's change is expected as price minus previous close, rounded to two
                // places. The gold check below compares the unrounded difference.
                Assert.Equal(Math.Round(stock.Price - stock.PrevClose, 2), stock.Change);
                Assert.True(stock.Low <= stock.Price && stock.Price <= stock.High);
                // Depth must be ordered: the best bid is below the price, the best ask is above
                // it, and the fifth ask is above the first. So Asks holds at least five levels.
                Assert.True(stock.Bids[0].Price < stock.Price && stock.Asks[0].Price > stock.Price && stock.Asks[4].Price > stock.Asks[0].Price);
                Assert.True(stock.MarketCap > stock.FloatMarketCap && stock.Pe > 0 && stock.Pb > 0 && stock.TurnoverRate > 0);
                Quote gold = quotes[1];
                Assert.Equal("伦敦金（现货黄金）", gold.Name);
                Assert.Equal(4198.50m, gold.PrevClose);
                Assert.Equal(gold.Price - gold.PrevClose, gold.Change);
                // HasMarketDepth is a private static method called through reflection. Both the
                // hf_xau quote and the sh000001 quote are expected to report no depth.
                Assert.False((bool)Call(typeof(KlineForm), "HasMarketDepth", gold));
                Assert.False((bool)Call(typeof(KlineForm), "HasMarketDepth", quotes[2]));
            }
        }

        [Fact]
        public void A_failed_quote_request_gives_an_empty_list_and_breadth_gives_null()
        {
            // Both proxies point at port 1 on loopback, so every request fails to connect. The
            // saved https_proxy value is written back to both variables in finally.
            string proxy = Environment.GetEnvironmentVariable("https_proxy");
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:1");
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:1");
            try
            {
                using (var service = new QuoteService())
                {
                    // The failure surfaces as an empty quote list and a null breadth result, not
                    // as an exception thrown from Result.
                    Assert.Empty(service.GetQuotesAsync(new[] { "sh600000" }).Result);
                    Assert.Null(service.GetMarketBreadthAsync().Result);
                }
            }
            finally { Environment.SetEnvironmentVariable("https_proxy", proxy); Environment.SetEnvironmentVariable("http_proxy", proxy); }
        }

        [Fact]
        public void Intraday_falls_back_to_the_day_feed_and_a_chosen_date_must_match()
        {
            // auth.config.json is rewritten to an unreachable base URL for this test. finally
            // restores the server's port so later tests can reach it again.
            World.WriteConfig("http://localhost:1/");
            try
            {
                using (var service = new IntradayService())
                {
                    IntradayData today = service.GetIntradayAsync("sh600000", 0).Result;
                    // The expected values come from the server's own market data, using the one
                    // day that Days returns for a count of 1. Its date, previous close and minute
                    // count must all match.
                    var expected = World.Server.Market.Days(World.Server.Market.Find("sh600000"), 1)[0];
                    Assert.Equal(expected.Date, today.Date);
                    Assert.Equal((decimal)expected.PrevClose, today.PrevClose);
                    Assert.Equal(expected.Prices.Count, today.Points.Count);
                    // Average from cumulative amount over volume: never estimated here.
                    Assert.False(today.AverageEstimated);
                    // This is a loose sanity bound: each average must lie between half and one and
                    // a half times its minute price.
                    Assert.All(today.Points, p => Assert.InRange(p.AveragePrice, p.Price * 0.5m, p.Price * 1.5m));
                    // Steps back to the preceding Saturday. A Wednesday (DayOfWeek 3) loses 4
                    // days, a Sunday (0) loses 1 and a Saturday (6) loses 7.
                    DateTime saturday = today.Date.AddDays(-(int)today.Date.DayOfWeek - 1);
                    // Result wraps the task's failure in AggregateException, so the message is
                    // read from InnerException.
                    var missing = Assert.Throws<AggregateException>(() => service.GetHistoricalIntradayAsync("sh600000", saturday).Result);
                    Assert.Equal("该日期暂无可核验的历史分时数据", missing.InnerException.Message);
                }
            }
            finally { World.WriteConfig("http://localhost:" + World.Server.Port + "/"); }
        }

        [Fact]
        public void Missing_averages_are_estimated_by_volume_and_off_session_minutes_dropped()
        {
            var data = new IntradayData { Symbol = "sh600000" };
            var day = new DateTime(2026, 12, 11);
            // The 09:25 point lies before 09:30, and the 12:00 point is also expected to be
            // dropped. That leaves only the 09:30 and 09:31 minutes.
            data.Points.Add(new MinutePoint { Time = day.AddHours(9).AddMinutes(25), Price = 50, Volume = 1000 });
            data.Points.Add(new MinutePoint { Time = day.AddHours(9).AddMinutes(30), Price = 10, Volume = 100 });
            data.Points.Add(new MinutePoint { Time = day.AddHours(9).AddMinutes(31), Price = 11, Volume = 300 });
            data.Points.Add(new MinutePoint { Time = day.AddHours(12), Price = 12, Volume = 300 });
            // CompleteAverage is private static and changes data in place.
            Call(typeof(IntradayService), "CompleteAverage", data);
            Assert.Equal(new[] { 10m, 11m }, data.Points.Select(p => p.Price));
            // This is the volume-weighted average of the kept points: (10 × 100 + 11 × 300) / (100
            // + 300) = 4300 / 400 = 10.75. Counting the dropped points' volumes would give a
            // different value.
            Assert.Equal(10.75m, data.Points[1].AveragePrice);
            Assert.True(data.AverageEstimated);
        }

        [Fact]
        public void Gold_weeks_and_months_are_built_from_daily_bars()
        {
            using (var service = new KlineService())
            {
                // The daily series is fetched so the last week bar can be checked against the days
                // it covers.
                List<Candle> daily = service.GetDailyAsync("hf_xau", 200).Result;
                List<Candle> weeks = service.GetPeriodAsync("hf_xau", "week", 8).Result;
                Assert.Equal(8, weeks.Count);
                Candle last = weeks.Last();
                // Finds the Monday of the last bar's week, because (DayOfWeek + 6) % 7 counts days
                // since Monday. For example, Friday (5) gives 4 and Sunday (0) gives 6.
                DateTime monday = last.Date.AddDays(-(((int)last.Date.DayOfWeek + 6) % 7));
                var inWeek = daily.Where(c => c.Date >= monday && c.Date <= last.Date).ToList();
                // A week bar takes its open from the first day in the week, its close from the
                // last day and its high as the maximum. The bar is dated no later than its last
                // day.
                Assert.Equal(inWeek.First().Open, last.Open);
                Assert.Equal(inWeek.Last().Close, last.Close);
                Assert.Equal(inWeek.Max(c => c.High), last.High);
                // No two week bars may share a Monday, so each calendar week yields at most one
                // bar.
                Assert.Equal(weeks.Count, weeks.Select(c => c.Date.AddDays(-(((int)c.Date.DayOfWeek + 6) % 7))).Distinct().Count());
                List<Candle> months = service.GetPeriodAsync("hf_xau", "month", 3).Result;
                Assert.Equal(3, months.Select(c => c.Date.Month).Distinct().Count());
                // An unsupported period such as "hour" faults the task instead of returning an
                // empty list.
                Assert.Throws<AggregateException>(() => service.GetPeriodAsync("sh600000", "hour", 3).Result);
            }
        }

        [Fact]
        public void Watch_operations_add_missing_and_remove_present_symbols_only()
        {
            // From the expected result, true means add and false means remove. SZ000001 removes
            // sz000001 regardless of case. sh600519 is added, sh600000 is not added twice, and the
            // absent sh601318 is ignored. The duplicate SH600000 in the input also collapses,
            // leaving each symbol once in lower case.
            var ops = new Dictionary<string, bool> { { "SZ000001", false }, { "sh600519", true }, { "sh600000", true }, { "sh601318", false } };
            var result = (List<string>)Call(typeof(MainForm), "ApplyWatchOps", new List<string> { "sh600000", "sz000001", "SH600000" }, ops);
            Assert.Equal(new[] { "sh600000", "sh600519" }, result);
        }

        /// <summary>A server that answers every request with one status, for the heartbeat's error branches.</summary>
        private static int FixedStatusServer(int status)
        {
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint on return.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            // A background thread serves one connection at a time for the rest of the process and
            // does not keep the process alive.
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        // The 100 ms pause before the single Read gives the request time to
                        // arrive. The request is read but never parsed, and every reply is the
                        // same JSON body.
                        var stream = client.GetStream(); var buffer = new byte[8192]; Thread.Sleep(100); stream.Read(buffer, 0, buffer.Length);
                        byte[] body = Encoding.UTF8.GetBytes("{\"code\":\"x\",\"message\":\"服务维护中\"}");
                        // Content-Length uses the UTF-8 byte count, because the message holds
                        // multi-byte characters. "Connection: close" stops the client from reusing
                        // the socket.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " X\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void Heartbeat_expiry_server_errors_and_no_server_end_the_program_but_keep_the_token()
        {
            // There are three cases: a 403 reply, a 500 reply whose message must appear in the box
            // text, and port 1, where nothing listens.
            var cases = new[] { Tuple.Create("http://localhost:" + FixedStatusServer(403) + "/", "试用或会员已到期"), Tuple.Create("http://localhost:" + FixedStatusServer(500) + "/", "在线认证失败：服务维护中"), Tuple.Create("http://localhost:1/", "无法连接认证服务器") };
            // These servers are reached directly, not through the stand-in proxy.
            string proxy = Environment.GetEnvironmentVariable("http_proxy");
            // The proxy is cleared before Ui.Open and the API clients are built, so the heartbeat
            // calls below run with no proxy.
            Environment.SetEnvironmentVariable("http_proxy", null);
            using (var ui = Ui.Open())
            {
                foreach (var item in cases)
                {
                    var api = new AuthApiClient(new AuthConfiguration { serverBaseUrl = item.Item1 });
                    // LoadState gives a state object whose token is overwritten here. The final
                    // check can then show that a failed heartbeat leaves the token in place.
                    var state = new AuthStore().LoadState(); state.token = "kept-token";
                    // The context is built inside ui.Do, so its main form belongs to the shared UI
                    // thread.
                    var context = ui.Do(() => new AuthenticatedApplicationContext(api, new AuthStore(), state, null));
                    // Post is used rather than Do because the failure opens a modal box, and
                    // Invoke would not return until that box closes. Answer then reads the box and
                    // closes it with OK.
                    ui.Post(() => Call(context, "CheckHeartbeatAsync"));
                    Assert.Contains(item.Item2, ui.Answer(DialogResult.OK));
                    // After the box is dismissed, the main form is expected to be disposed, and
                    // this wait polls for that.
                    WaitFor(() => context.MainForm.IsDisposed, "the window to close");
                    Assert.Equal("kept-token", state.token);
                }
            }
            Environment.SetEnvironmentVariable("http_proxy", proxy);
        }

        [Fact]
        public void Login_form_checks_phone_code_and_password_rules_before_calling_the_server()
        {
            // Comparing the request count before and after shows that none of the invalid inputs
            // reaches the server.
            int before = World.Server.Requests.Count;
            using (var ui = Ui.Open())
            {
                var form = ui.Do(() => { var f = new LoginForm(World.Api(), new AuthStore().LoadState()); f.Show(); return f; });
                Func<string> message = () => ui.Do(() => Field<Label>(form, "_messageLabel").Text);
                Action<string, string> type = (field, text) => ui.Type(form, field, text);
                Action login = () => ui.Click(form, "_loginButton");
                // Each step corrects the previous field, so the next rule in order is the one that
                // fires.
                type("_phoneBox", "1390000"); login();
                Assert.Equal("请输入正确的11位手机号。", message());
                type("_phoneBox", "13900000000"); type("_codeBox", "short"); login();
                Assert.Equal("请输入10至128个字符的密码，或使用短信验证。", message());
                // Ten spaces meet the length rule but still get the password message.
                type("_codeBox", "          "); login();
                Assert.Equal("请输入10至128个字符的密码，或使用短信验证。", message());
                // In SMS mode the same box is checked as a six-digit code instead of a password.
                ui.Do(() => Field<RadioButton>(form, "_smsMode").Checked = true);
                type("_codeBox", "12345"); login();
                Assert.Equal("请输入6位短信验证码。", message());
                // Both new passwords are 13 characters long, so only the mismatch can produce this
                // message.
                type("_codeBox", "123456"); type("_newPassword", "long-enough-1"); type("_confirmPassword", "long-enough-2"); login();
                Assert.Equal("新密码须为10至128个字符，且两次输入一致。", message());
            }
            Assert.Equal(before, World.Server.Requests.Count);
        }

        [Fact]
        public void Profile_counts_text_elements_for_name_and_bio_limits()
        {
            // A newly registered account that is not activated supplies the token the profile form
            // loads with.
            var api = World.Api(); var state = new AuthStore().LoadState();
            World.SignUp(api, state, false);
            using (var ui = Ui.Open())
            {
                var form = ui.Do(() => { var f = new UserProfileForm(api, state); f.Show(); return f; });
                // The test waits for Save to become enabled before typing, so the edits are not
                // made before the profile has loaded.
                WaitFor(() => ui.Do(() => Field<Button>(form, "_save").Enabled), "the loaded profile");
                Func<string> status = () => ui.Do(() => Field<Label>(form, "_status").Text);
                Action<string, string> type = (field, text) => ui.Type(form, field, text);
                Action save = () => ui.Click(form, "_save");
                // 21 characters is one over the 2 to 20 name limit.
                type("_name", new string('名', 21)); save();
                Assert.Equal("用户名请填写2至20个字符。", status());
                // Each thumbs-up with a skin tone is four UTF-16 chars but one text element, so
                // the name counts as 2 and passes, while the 121-character bio fails.
                type("_name", "👍🏽👍🏽"); type("_bio", new string('字', 121)); save();
                Assert.Equal("个人简介最多120字。", status());
                // 120 is exactly the bio limit, so this save goes through.
                type("_bio", new string('字', 120)); save();
                WaitFor(() => status().StartsWith("已保存"), "the save");
            }
            // Reading the profile back from the server shows that the saved name arrived
            // unchanged.
            Assert.Equal("👍🏽👍🏽", api.GetProfileAsync(state.token, state.deviceId).Result.userName);
        }

        [Fact]
        public void Settings_clamp_stored_values_and_fall_back_on_unreadable_colours()
        {
            // fallColor is the only valid value here; every other value is out of range or
            // unreadable.
            var settings = new AppSettings { refreshSeconds = 500, fontSize = 3, backgroundOpacity = -2, riseColor = "not-a-colour", fallColor = "#123456" };
            using (var ui = Ui.Open())
            {
                var dialog = ui.Do(() => { var d = new SettingsDialog(settings); d.Show(); return d; });
                // The stored refresh of 500 is expected to show as 60, the font size of 3 as 7,
                // and the opacity of -2 as 100.
                Assert.Equal(60m, ui.Do(() => Field<NumericUpDown>(dialog, "_refresh").Value));
                Assert.Equal(7m, ui.Do(() => Field<NumericUpDown>(dialog, "_font").Value));
                Assert.Equal(100m, ui.Do(() => Field<NumericUpDown>(dialog, "_opacity").Value));
                // The button's Tag holds the hex string, so the unreadable rise colour shows up as
                // #E67655.
                Assert.Equal("#E67655", ui.Do(() => Field<Button>(dialog, "_riseColor").Tag));
                Assert.Equal("#123456", ui.Do(() => Field<Button>(dialog, "_fallColor").Tag));
                // Typing 99 into the font field's first child control and pressing the accept
                // button writes 18 back to settings.
                ui.Do(() => { Field<Control>(dialog, "_fontField").Controls[0].Text = "99"; ((Button)dialog.AcceptButton).PerformClick(); });
                Assert.Equal(18f, settings.fontSize);
            }
            // GetSettingColor is private static. The named colour Transparent comes back with
            // alpha 255, and an unparsable name gives the supplied fallback.
            Assert.Equal(255, ((Color)Call(typeof(MainForm), "GetSettingColor", "Transparent", Color.Red)).A);
            Assert.Equal(Color.Red, (Color)Call(typeof(MainForm), "GetSettingColor", "nope", Color.Red));
        }

        [Fact]
        public void Config_files_with_missing_keys_or_bad_json_give_the_defaults()
        {
            // File.WriteAllText does not create folders, so this folder must already exist.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AStockFloatWatch");
            var store = new ConfigStore();
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"fontSize\":12,\"riseColor\":\"#FF0000\"}");
            // Keys present in the file override the defaults, and missing keys keep them, such as
            // a refresh of 3 seconds and a window x of 80.
            AppSettings settings = store.LoadSettings();
            Assert.Equal(12f, settings.fontSize); Assert.Equal("#FF0000", settings.riseColor);
            Assert.Equal(3, settings.refreshSeconds); Assert.Equal(80, settings.window.x);
            // Unparsable JSON yields a fully default settings object, whose font size is 10.5.
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{not json");
            Assert.Equal(10.5f, store.LoadSettings().fontSize);
            // A JSON array where an owner id is expected gives 0.
            File.WriteAllText(Path.Combine(folder, "watchlist.owner.json"), "[]");
            Assert.Equal(0, store.LoadWatchlistOwner());
            // Saving and then loading returns the same id.
            store.SaveWatchlistOwner(1042);
            Assert.Equal(1042, store.LoadWatchlistOwner());
        }
    }
}
