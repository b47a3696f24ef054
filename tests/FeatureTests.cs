/*
 * Runs one end-to-end test per feature. Most tests build the program's own forms in-process inside
 * ui.Do and reach their private members by name through Field and Call. Two tests start the built
 * executable under mono, and xdotool sends real key and pointer input both to that process and to
 * an in-process window. The tests share World's server and the on-disk AuthStore and ConfigStore,
 * so each test first writes the state it needs: a token-less auth state, a watchlist and a window
 * place. Float is the usual setup for the floating window. A step that raises a modal box goes
 * through ui.Post, and the box is then settled with ui.Answer, whose returned text the test
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static AStockFloatWatch.Tests.Ui;

namespace AStockFloatWatch.Tests
{
    /// <summary>One end-to-end test for each feature, through the program's own classes as the program joins them.</summary>
    public class FeatureTests
    {
        /// <summary>
        /// Loads whatever auth state is on disk and drops only the token in memory, so other saved
        /// values such as the device id stay. Nothing is written back, so a token already in the
        /// store stays there until a test saves over it.
        /// </summary>
        private static AuthLocalState NewState() { var state = new AuthStore().LoadState(); state.token = null; return state; }

        /// <summary>A local list that no account owns yet, so a new account takes it as its first upload.</summary>
        private static void SetWatchlist(params string[] symbols) { var store = new ConfigStore(); store.SaveWatchlist(new WatchlistConfig { symbols = symbols.ToList() }); store.SaveWatchlistOwner(0); }

        /// <summary>Starts the floating window behind an active session, as Program.Main does.</summary>
        private static (AuthenticatedApplicationContext context, MainForm form, AuthApiClient api, AuthLocalState state) Float(Ui ui, params string[] symbols)
        {
            // The list is saved with owner 0 before the account exists, so the new account below
            // uploads it on its first sync rather than pulling an empty list.
            SetWatchlist(symbols);
            // Each call signs up a fresh account with World.SignUp, so floating-window tests do
            // not share an account or a server-side watchlist.
            var api = World.Api(); var state = NewState(); var store = new AuthStore();
            // Passes true, while the membership test passes false and then sees no active plan.
            // The password is fixed here because the heartbeat test logs in again with it on
            // another device.
            AuthSessionResponse session = World.SignUp(api, state, true, "float-password-1");
            // The context builds the floating window itself. MainForm is read back from it rather
            // than built separately, so the window is tied to this session.
            var context = ui.Do(() => new AuthenticatedApplicationContext(api, store, state, session));
            var form = (MainForm)context.MainForm;
            return (context, form, api, state);
        }

        /// <summary>Saves the window's place with the top bar shown, as a fresh install has it; the settings test hides it.</summary>
        private static void SaveTopBarAt(WindowSettings window) { var config = new ConfigStore(); AppSettings settings = config.LoadSettings(); settings.showTopBar = true; settings.window = window; config.SaveSettings(settings); }

        /// <summary>
        /// ToList copies the rows, so a later re-sort or refresh on the form does not change the
        /// snapshot a test is asserting on.
        /// </summary>
        private static List<Quote> Rows(Ui ui, MainForm form) { return ui.Do(() => Field<List<Quote>>(form, "_rows").ToList()); }

        /// <summary>The program itself, started as a user starts it, against the same stand-in and store.</summary>
        private static Process Launch() { return Process.Start(new ProcessStartInfo("mono", "\"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AStockFloatWatch.exe") + "\"") { UseShellExecute = false }); }

        /// <summary>
        /// Runs an xdotool command and returns its trimmed standard output, for example the window
        /// titles that a search prints one per line.
        /// </summary>
        private static string Xdotool(string args)
        {
            using (Process tool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before WaitForExit, because waiting first can stall if
                // the tool fills its output pipe.
                string output = tool.StandardOutput.ReadToEnd(); tool.WaitForExit(); return output.Trim();
            }
        }

        /// <summary>
        /// Runs the real executable twice. With a valid stored token it must call validate and then
        /// start syncing the watchlist. With an unknown token it must clear the token and stay
        /// running at the login without touching the watchlist.
        /// </summary>
        [Fact]
        public void Start_validates_a_stored_session_else_shows_the_login()
        {
            var api = World.Api(); var state = NewState(); var store = new AuthStore();
            store.SaveSession(state, World.SignUp(api, state, true));
            // Earlier tests already sent requests to the same server, so only requests after this
            // count are examined, through Skip(seen).
            int seen = World.Server.Requests.Count;
            using (Process program = Launch())
            {
                // The first watchlist GET is taken as the sign that the floating window opened
                // after the session was accepted.
                WaitFor(() => World.Server.Requests.Skip(seen).Any(r => r.StartsWith("GET localhost/api/watchlist")), "the floating window's first sync");
                Assert.Contains(World.Server.Requests.Skip(seen), r => r.StartsWith("POST localhost/api/auth/validate"));
                Assert.False(program.HasExited);
                program.Kill();
            }
            // A token that the server no longer knows is cleared and the login opens instead.
            store.SaveSession(state, new AuthSessionResponse { token = "stale", phoneMasked = "x" });
            seen = World.Server.Requests.Count;
            using (Process program = Launch())
            {
                // Reads the store afresh on each poll, because the launched process, not this
                // test, clears the token on disk.
                WaitFor(() => new AuthStore().LoadState().token == null, "the stale token to be cleared");
                // Leaves time for any window that might wrongly open to begin syncing, so the
                // absence of watchlist requests below means something.
                Thread.Sleep(3000);
                // The process still running shows that the login window keeps the program alive
                // after the stale token is rejected.
                Assert.False(program.HasExited);
                Assert.DoesNotContain(World.Server.Requests.Skip(seen), r => r.Contains("api/watchlist"));
                program.Kill();
            }
        }

        /// <summary>
        /// Each login form gets its own client and a token-less state, so a session found on it can
        /// only come from the steps the test takes.
        /// </summary>
        private static LoginForm ShowLogin(Ui ui) { return ui.Do(() => { var form = new LoginForm(World.Api(), NewState()); form.Show(); return form; }); }
        private static string Message(Ui ui, LoginForm form) { return ui.Do(() => Field<Label>(form, "_messageLabel").Text); }
        /// <summary>
        /// Calls the protected OnLinkClicked with the label's first link, which raises LinkClicked
        /// handlers as a real click would.
        /// </summary>
        private static void ClickLink(Ui ui, object form, string field) { ui.Do(() => { var link = Field<LinkLabel>(form, field); Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0])); }); }

        /// <summary>
        /// Registers an account with a known password. A wrong password must show the server's own
        /// message text. The right one must then produce a session whose masked phone matches the
        /// registration.
        /// </summary>
        [Fact]
        public void Password_login_opens_a_session_and_a_wrong_password_shows_the_servers_message()
        {
            var api = World.Api(); var state = NewState();
            AuthSessionResponse registered = World.SignUp(api, state, false, "correct-horse-1");
            // SignUp picks the phone number itself, so LastPhone is read straight after it, before
            // another SignUp can replace it.
            string phone = World.LastPhone;
            using (var ui = Ui.Open())
            {
                LoginForm form = ShowLogin(ui);
                ui.Type(form, "_phoneBox", phone); ui.Type(form, "_codeBox", "wrong-password-1");
                ui.Click(form, "_loginButton");
                // The exact message is awaited, so a local validation message or a generic failure
                // text would not satisfy the wait.
                WaitFor(() => Message(ui, form) == "手机号或密码错误。", "the server's message");
                ui.Type(form, "_codeBox", "correct-horse-1");
                ui.Click(form, "_loginButton");
                WaitFor(() => form.Session != null, "the session");
                Assert.Equal(registered.phoneMasked, form.Session.phoneMasked);
            }
        }

        /// <summary>
        /// A ten-digit phone must be rejected before anything is sent. A valid new phone must get a
        /// six-digit code filled in and a disabled countdown button.
        /// </summary>
        [Fact]
        public void Sms_code_request_fills_the_code_and_counts_down()
        {
            using (var ui = Ui.Open())
            {
                LoginForm form = ShowLogin(ui);
                ui.Do(() => Field<RadioButton>(form, "_smsMode").Checked = true);
                // One digit short of eleven. The message is asserted straight after the click
                // without WaitFor, so this check runs in the click itself.
                ui.Type(form, "_phoneBox", "1380013800");
                ui.Click(form, "_sendButton");
                Assert.Equal("请输入正确的11位手机号。", Message(ui, form));
                ui.Type(form, "_phoneBox", World.NewPhone());
                ui.Click(form, "_sendButton");
                WaitFor(() => ui.Do(() => Field<TextBox>(form, "_codeBox").Text).Length == 6, "the filled code");
                // The button text must be a countdown such as "59 秒后重试", which the pattern accepts
                // for any number of seconds.
                Assert.Matches("^\\d+ 秒后重试$", ui.Do(() => Field<Button>(form, "_sendButton").Text));
                Assert.False(ui.Do(() => Field<Button>(form, "_sendButton").Enabled));
            }
        }

        /// <summary>
        /// Logs in by SMS code on a new login form. With reset true it goes through the
        /// password-reset link, otherwise through the SMS mode button. A non-null password is set
        /// as the new password along the way.
        /// </summary>
        private static AuthSessionResponse SmsLogin(Ui ui, string phone, string password, bool reset)
        {
            LoginForm form = ShowLogin(ui);
            // The reset link and the SMS radio lead to the same phone, send and code steps below,
            // so one helper serves both flows.
            if (reset) ClickLink(ui, form, "_resetLink"); else ui.Do(() => Field<RadioButton>(form, "_smsMode").Checked = true);
            ui.Type(form, "_phoneBox", phone);
            ui.Click(form, "_sendButton");
            WaitFor(() => ui.Do(() => Field<TextBox>(form, "_codeBox").Text).Length == 6, "the filled code");
            if (password != null)
            {
                // Only the SMS-login path clicks _passwordOptionsLink before the password boxes
                // are typed into; the reset path types into them directly.
                if (!reset) ClickLink(ui, form, "_passwordOptionsLink");
                ui.Type(form, "_newPassword", password); ui.Type(form, "_confirmPassword", password);
            }
            ui.Click(form, "_loginButton");
            WaitFor(() => form.Session != null, "the session");
            return form.Session;
        }

        /// <summary>
        /// A first SMS login registers the phone with a password, with no membership, and that
        /// password then works for password login. A reset sets a second password that works while
        /// the first is refused.
        /// </summary>
        [Fact]
        public void Sms_login_registers_with_an_optional_password_and_resets_it()
        {
            string phone = World.NewPhone();
            var api = World.Api();
            using (var ui = Ui.Open())
            {
                AuthSessionResponse session = SmsLogin(ui, phone, "first-password-1", false);
                Assert.False(session.entitlement.active);
                // "d" is only a device id for the direct API call. A token coming back proves the
                // password chosen in the form was stored.
                Assert.NotNull(api.PasswordLoginAsync(phone, "first-password-1", "d").Result.token);
                SmsLogin(ui, phone, "second-password-2", true);
            }
            Assert.NotNull(api.PasswordLoginAsync(phone, "second-password-2", "d").Result.token);
            // Result wraps the failed task's exception in an AggregateException. Its inner
            // AuthApiException carries the HTTP status, which must be 401 for the replaced
            // password.
            var old = Assert.Throws<AggregateException>(() => api.PasswordLoginAsync(phone, "first-password-1", "d").Result);
            Assert.Equal(401, ((AuthApiException)old.InnerException).StatusCode);
        }

        /// <summary>
        /// A yearly order must show its amount and a checkout URL. Refreshing before payment must
        /// report a pending, not active, membership. Marking the order paid on the server must then
        /// activate it and close the dialog.
        /// </summary>
        [Fact]
        public void Membership_orders_a_plan_stays_pending_on_refresh_and_opens_once_paid()
        {
            var api = World.Api(); var state = NewState();
            AuthSessionResponse session = World.SignUp(api, state, false);
            using (var ui = Ui.Open())
            {
                var form = ui.Do(() => { var f = new MembershipForm(api, new AuthStore().LoadConfiguration(), state, session); f.Show(); return f; });
                Assert.Equal("未开通会员，请选择套餐", ui.Do(() => Field<Label>(form, "_statusLabel").Text));
                ui.Click(form, "_yearlyButton");
                // Waits on the order label because the order is created asynchronously after the
                // click. The yearly plan is expected to cost 39.
                WaitFor(() => ui.Do(() => Field<Label>(form, "_orderLabel").Text).Contains("金额 39 元"), "the order");
                string orderId = ui.Do(() => Field<string>(form, "_lastOrderId"));
                Assert.StartsWith("https://openapi.alipay.com/gateway.do", ui.Do(() => Field<string>(form, "_checkoutUrl")));
                // Posted rather than run inline, because refresh raises message boxes that block
                // until Answer settles them.
                ui.Post(() => ui.Click(form, "_refreshButton"));
                Assert.Contains("等待付款", ui.Answer(DialogResult.OK));
                // Two boxes come in this order for an unpaid order: the pending notice, then the
                // notice that no active membership was found.
                Assert.Contains("暂未查询到已生效的会员", ui.Answer(DialogResult.OK));
                // No further click follows. The third box below appears only after the server
                // records the payment.
                World.Server.MarkOrderPaid(orderId);
                Assert.Contains("会员已开通", ui.Answer(DialogResult.OK));
                WaitFor(() => form.IsDisposed, "the dialog to close");
                // The form's own Session must carry the active entitlement after it closes, so its
                // caller can read the renewed state.
                Assert.True(form.Session.entitlement.active);
            }
        }

        /// <summary>
        /// Five symbols where the last has no quote. The window must list all five with the failed
        /// one last. The four good rows are ordered by percent change, high to low, and only those
        /// four get mini charts. Indexes, breadth and the hover detail chart must also load.
        /// </summary>
        [Fact]
        public void Floating_window_shows_quotes_by_change_previews_indexes_breadth_and_the_hover_chart()
        {
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000", "sz000001", "sh510300", "hf_xau", "sh999999");
                // Four previews, one per quoted symbol, since the quoteless one has nothing to
                // chart. The longer 30 s limit allows for several chart fetches.
                WaitFor(() => ui.Do(() => Field<Dictionary<string, IntradayData>>(form, "_previews").Count) == 4, "the mini charts", 30000);
                List<Quote> rows = Rows(ui, form);
                // Both sides are sorted, so only membership is compared here. Order is checked on
                // the next lines.
                Assert.Equal(new[] { "sh600000", "sz000001", "sh510300", "hf_xau", "sh999999" }.OrderBy(s => s), rows.Select(q => q.Symbol).OrderBy(s => s));
                Assert.Equal("暂无行情", rows.Last().Error);
                // Holds only if the first four rows are already sorted by percent descending, for
                // example 2.1, 0.4, -0.3, -1.8.
                Assert.Equal(rows.Take(4).Select(q => q.Percent).OrderByDescending(p => p), rows.Take(4).Select(q => q.Percent));
                Assert.All(ui.Do(() => Field<List<Quote>>(form, "_marketIndexes")), q => Assert.False(q.IsError));
                WaitFor(() => ui.Do(() => Field<MarketBreadth>(form, "_marketBreadth").IsValid), "the breadth");
                Assert.Equal(8, ui.Do(() => { var b = Field<MarketBreadth>(form, "_marketBreadth"); return b.UpCount + b.DownCount + b.FlatCount; }));
                // Resting on a mini chart opens the detail chart beside the window.
                // Read in the same step, before a pointer event or a re-sort can move the hover on.
                var (hovered, first) = ui.Do(() => { form.Show(); typeof(MainForm).GetField("_hoverKlineIndex", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 0); Call(form, "ShowHoverKlinePreview"); return (Field<string>(form, "_hoverKlineSymbol"), Field<List<Quote>>(form, "_rows")[0].Symbol); });
                // The hover, set to index 0, must name the symbol in row 0 at that same moment.
                Assert.Equal(first, hovered);
                // Each floating-window test ends through ExitForAuthentication, so the window is
                // closed before the next test builds its own.
                ui.Do(form.ExitForAuthentication);
            }
        }

        /// <summary>
        /// A name search must find two matches, a code search must find a fund by its name, and a
        /// six-digit code with no match must be offered as a direct add that the Add button
        /// returns.
        /// </summary>
        [Fact]
        public void Search_finds_names_and_codes_and_offers_a_typed_code()
        {
            using (var ui = Ui.Open())
            {
                var dialog = ui.Do(() => { var d = new SearchDialog(); d.Show(); return d; });
                // Each list row's Tag holds its SearchResult, so the helper reads results as data
                // rather than parsing row text.
                Func<List<SearchResult>> results = () => ui.Do(() => Field<ListView>(dialog, "_results").Items.Cast<ListViewItem>().Select(i => (SearchResult)i.Tag).ToList());
                ui.Type(dialog, "_keyword", "平安");
                ui.Click(dialog, "_search");
                WaitFor(() => results().Count == 2, "the name hits");
                // The two name hits are compared after sorting, so their display order does not
                // matter.
                Assert.Equal(new[] { "sh601318", "sz000001" }, results().Select(r => r.Symbol).OrderBy(s => s));
                ui.Type(dialog, "_keyword", "159915");
                ui.Click(dialog, "_search");
                WaitFor(() => results().Any(r => r.Name == "创业板ETF"), "the code hit");
                ui.Type(dialog, "_keyword", "600999");
                ui.Click(dialog, "_search");
                // The bare code 600999 is offered back as sh600999, so the dialog adds the market
                // prefix to a typed code.
                WaitFor(() => results().Any(r => r.Symbol == "sh600999"), "the typed code");
                Assert.Equal("直接添加 sh600999", results()[0].Name);
                ui.Click(dialog, "_add");
                // SelectedSymbol is read after Add, the value the dialog's caller receives.
                Assert.Equal("sh600999", dialog.SelectedSymbol);
            }
        }

        /// <summary>
        /// After the account holds both symbols, removing one through the window's own remove step,
        /// with its confirmation box answered Yes, must shrink both the account's list and the
        /// local saved list to the other symbol.
        /// </summary>
        [Fact]
        public void Removing_the_selected_symbol_drops_it_locally_and_on_the_account()
        {
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000", "sz000001");
                WaitFor(() => Rows(ui, form).Count(q => !q.IsError) == 2, "the rows");
                // Waits for the first upload, so the removal below is a change to an existing
                // account list rather than part of the upload.
                WaitFor(() => api.GetWatchlistAsync(state.token, state.deviceId).Result.symbols.Count == 2, "the first upload");
                // Rows are sorted by change, so the row index of sz000001 is looked up rather than
                // assumed to be 1.
                int index = Rows(ui, form).FindIndex(q => q.Symbol == "sz000001");
                ui.Do(() => typeof(MainForm).GetField("_selectedIndex", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, index));
                ui.Post(() => Call(form, "RemoveSelected"));
                // The confirmation names the stock by name, not by code.
                Assert.Contains("平安银行", ui.Answer(DialogResult.Yes));
                WaitFor(() => api.GetWatchlistAsync(state.token, state.deviceId).Result.symbols.SequenceEqual(new[] { "sh600000" }), "the account's list");
                Assert.Equal(new[] { "sh600000" }, new ConfigStore().LoadWatchlist().symbols);
                ui.Do(form.ExitForAuthentication);
            }
        }

        /// <summary>
        /// The first sync must upload the local list. A change made by another device must be
        /// pulled into the local store. A local add made against an old revision must be replayed
        /// on top of the newer server list.
        /// </summary>
        [Fact]
        public void Watchlist_sync_uploads_first_pulls_changes_and_replays_edits_over_a_conflict()
        {
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000");
                WaitFor(() => api.GetWatchlistAsync(state.token, state.deviceId).Result.symbols.SequenceEqual(new[] { "sh600000" }), "the first upload");
                // Another device adds a stock: the next pull brings it in.
                SyncedWatchlist remote = api.GetWatchlistAsync(state.token, state.deviceId).Result;
                // Written with the current revision, as another device would, so the server
                // accepts it and moves to a new revision.
                api.PutWatchlistAsync(state.token, state.deviceId, remote.revision, new List<string> { "sh600000", "sz000858" }).Wait();
                ui.Do(() => form.RefreshSyncedWatchlistAsync()).Wait();
                Assert.Contains("sz000858", new ConfigStore().LoadWatchlist().symbols);
                // A local edit based on an old revision is replayed onto the newer list.
                remote = api.GetWatchlistAsync(state.token, state.deviceId).Result;
                // A second remote write moves the server past the revision the form last saw, so
                // the form's next upload is based on an old revision.
                api.PutWatchlistAsync(state.token, state.deviceId, remote.revision, new List<string> { "sh600000", "sz000858", "sh601318" }).Wait();
                // Queues the add of sz000001 as a pending edit and calls the upload directly, so
                // its conflict handling is what runs.
                ui.Do(() => { Field<Dictionary<string, bool>>(form, "_pendingWatchOps")["sz000001"] = true; return (System.Threading.Tasks.Task)Call(form, "UploadSyncedWatchlistAsync"); }).Wait();
                // The expected list is the newest server list with the pending add appended at the
                // end, for example [sh600000, sz000858, sh601318] becoming [..., sz000001].
                Assert.Equal(new[] { "sh600000", "sz000858", "sh601318", "sz000001" }, api.GetWatchlistAsync(state.token, state.deviceId).Result.symbols);
                ui.Do(form.ExitForAuthentication);
            }
        }

        /// <summary>
        /// The detail window must show the quote, a five-level order book and the intraday chart.
        /// Candle range and mode switches must give 30 daily, 120 monthly or 120 daily bars.
        /// Picking a candle and clicking the status line must load that day's minutes, and a
        /// refresh tick must keep that day.
        /// </summary>
        [Fact]
        public void Detail_window_shows_quote_book_intraday_candles_and_a_chosen_days_minutes()
        {
            using (var ui = Ui.Open())
            {
                var form = ui.Do(() => { var f = new KlineForm("sh600000", "浦发银行"); f.Show(); return f; });
                WaitFor(() => ui.Do(() => Field<IntradayPanel>(form, "_intradayChart").Data) != null, "the intraday chart");
                Quote quote = ui.Do(() => Field<OrderBookPanel>(form, "_orderBook").Quote);
                // All five ask levels must lie above the last price, the usual shape of an ask
                // side.
                Assert.Equal(5, quote.Asks.Count(a => a.Price > quote.Price));
                // The price label uses two decimals, so a price of 10.5 must read "10.50".
                Assert.Equal(quote.Price.ToString("0.00"), ui.Do(() => Field<Label>(form, "_priceLabel").Text));
                ui.Do(() => { Field<ComboBox>(form, "_range").SelectedIndex = 0; Field<ComboBox>(form, "_mode").SelectedIndex = 1; });
                KlinePanel chart = ui.Do(() => Field<KlinePanel>(form, "_klineChart"));
                WaitFor(() => ui.Do(() => chart.Candles.Count) == 30, "30 daily candles");
                // Mode is switched before range, so the form reloads after each change and the
                // wait below accepts only the final monthly result.
                ui.Do(() => Field<ComboBox>(form, "_mode").SelectedIndex = 3);
                ui.Do(() => Field<ComboBox>(form, "_range").SelectedIndex = 2);
                // A change of month between the first two bars tells monthly bars from daily ones
                // of the same count.
                WaitFor(() => ui.Do(() => chart.Candles.Count) == 120 && ui.Do(() => chart.Candles[1].Date.Month != chart.Candles[0].Date.Month), "120 monthly candles");
                ui.Do(() => Field<ComboBox>(form, "_mode").SelectedIndex = 1);
                // Back to the same range in daily mode, consecutive bars must be under five days
                // apart, which allows for a weekend gap.
                WaitFor(() => ui.Do(() => chart.Candles.Count) == 120 && ui.Do(() => (chart.Candles[1].Date - chart.Candles[0].Date).TotalDays < 5), "120 daily candles");
                // With more bars than plot pixels, hover picks the bar painted under the cursor: bar 61 lies 51 px into a 100 px plot of 120.
                var narrow = ui.Do(() => new KlinePanel { Size = new System.Drawing.Size(168, 200), Candles = chart.Candles });
                // A move to x = 103 on a narrow panel. Per the comment above, the plot starts 51
                // px to the left of it, and 51 × 120 / 100 = 61.2, which gives bar 61.
                ui.Do(() => Call(narrow, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 103, 100, 0)));
                // HoverText must begin with that bar's date in yyyy-MM-dd form.
                Assert.StartsWith(ui.Do(() => chart.Candles[61].Date.ToString("yyyy-MM-dd")), ui.Do(() => narrow.HoverText));
                Candle day = ui.Do(() => chart.Candles[100]);
                // Invokes the chart's CandleSelected delegate directly with bar 100, as a click on
                // that candle would.
                ui.Do(() => Field<Action<Candle>>(chart, "CandleSelected")(day));
                ui.Do(() => Call(Field<Label>(form, "_status"), "OnClick", EventArgs.Empty));
                WaitFor(() => ui.Do(() => Field<IntradayPanel>(form, "_intradayChart").Data.Date) == day.Date, "that day's minutes");
                // The day's last minute price must equal that day's close, so the minutes shown
                // belong to the chosen day.
                Assert.Equal(day.Close, ui.Do(() => Field<IntradayPanel>(form, "_intradayChart").Data.Points.Last().Price));
                // A refresh tick renews the quote and leaves the chosen day in place.
                ui.Do(() => Call(Field<System.Windows.Forms.Timer>(form, "_refreshTimer"), "OnTick", EventArgs.Empty));
                // Waits until both the quote refresh and any chart load have finished before
                // checking that the day was kept.
                WaitFor(() => ui.Do(() => !Field<bool>(form, "_quoteRefreshing") && !Field<bool>(form, "_loading")), "the refresh");
                Assert.Equal(day.Date, ui.Do(() => Field<IntradayPanel>(form, "_intradayChart").Data.Date));
            }
        }

        /// <summary>
        /// Changes the refresh period, the top bar and the icon style, picks a custom icon file
        /// once, and accepts. The saved settings and the live window must both reflect the choices.
        /// </summary>
        [Fact]
        public void Settings_dialog_saves_and_applies_the_choices()
        {
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000");
                // Posted because the settings dialog is modal; it is then found in
                // Application.OpenForms.
                ui.Post(() => Call(form, "OpenSettings"));
                SettingsDialog dialog = null;
                WaitFor(() => (dialog = ui.Do(() => Application.OpenForms.OfType<SettingsDialog>().FirstOrDefault())) != null, "the dialog");
                ui.Do(() =>
                {
                    // The refresh field's first child control holds the period in seconds.
                    Field<Control>(dialog, "_refreshField").Controls[0].Text = "7";
                    Field<CheckBox>(dialog, "_topBar").Checked = false;
                    Field<ComboBox>(dialog, "_iconStyle").SelectedIndex = 1;
                });
                // 选择本地图片 asks once for the image, and the custom style takes it.
                // The image lies outside the picker's first folder: Mono's thumbnails of it could hold up the picker's Open.
                string icon = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "astock-test-icon.png");
                using (var image = new System.Drawing.Bitmap(16, 16)) image.Save(icon);
                // Finds the open file picker by its form type name, DialogForm.
                Func<Form> picker = () => ui.Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm"));
                ui.Post(() => Field<Button>(dialog, "_chooseIcon").PerformClick());
                WaitFor(() => picker() != null, "the picker");
                Form first = picker();
                // Types the full path into the picker's editable combo box and presses its accept
                // button, as a user typing a file name would.
                ui.Do(() => { first.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = icon; ((Button)first.AcceptButton).PerformClick(); });
                // Ends when either a second picker opens, which would mean the image was asked for
                // again, or the label shows the chosen path.
                WaitFor(() => (picker() ?? first) != first || ui.Do(() => Field<Label>(dialog, "_iconPath").Text) == icon, "the chosen image");
                // No picker may remain open, so the image was asked for exactly once.
                Assert.Null(picker());
                ui.Do(() => ((Button)dialog.AcceptButton).PerformClick());
                WaitFor(() => dialog.IsDisposed, "the dialog to close");
                AppSettings saved = new ConfigStore().LoadSettings();
                Assert.Equal(7, saved.refreshSeconds); Assert.False(saved.showTopBar); Assert.Equal("custom", saved.iconStyle); Assert.Equal(icon, saved.customIconPath);
                // Seven seconds become a timer interval of 7 × 1000 = 7000 ms, applied to the
                // running window without a restart.
                Assert.Equal(7000, ui.Do(() => Field<System.Windows.Forms.Timer>(form, "_quoteTimer").Interval));
                Assert.False(ui.Do(() => Field<AppSettings>(form, "_settings").showTopBar));
                ui.Do(form.ExitForAuthentication);
            }
        }

        /// <summary>
        /// Choosing 30% transparency from the window's context menu must be saved at once as the
        /// opacity setting.
        /// </summary>
        [Fact]
        public void Transparency_menu_sets_and_saves_the_background_opacity()
        {
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000");
                ui.Do(() => ((ToolStripMenuItem)form.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "背景透明度")).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "30%").PerformClick());
                // 30% transparency is saved as opacity 1 − 0.30 = 0.7, compared to three decimal
                // places.
                Assert.Equal(0.7, new ConfigStore().LoadSettings().backgroundOpacity, 3);
                ui.Do(form.ExitForAuthentication);
            }
        }

        /// <summary>
        /// The profile form must load a default name and refuse a one-character name. It must then
        /// save a new name and bio with the avatar removed, after which the window's menu shows the
        /// new name.
        /// </summary>
        [Fact]
        public void Profile_loads_validates_saves_and_shows_the_name_in_the_window()
        {
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000");
                var profile = ui.Do(() => { var f = new UserProfileForm(api, state); f.Show(); return f; });
                WaitFor(() => ui.Do(() => Field<TextBox>(profile, "_name").Text).StartsWith("用户"), "the loaded name");
                Func<string> status = () => ui.Do(() => Field<Label>(profile, "_status").Text);
                ui.Type(profile, "_name", "王");
                ui.Click(profile, "_save");
                // Read straight after the click, so the length check runs before anything is sent;
                // one character is below the 2 to 20 range.
                Assert.Equal("用户名请填写2至20个字符。", status());
                ui.Type(profile, "_name", "盯盘老王"); ui.Type(profile, "_bio", "价值投资");
                ui.Click(profile, "_remove");
                ui.Click(profile, "_save");
                WaitFor(() => status().StartsWith("已保存"), "the save");
                UserProfileData saved = api.GetProfileAsync(state.token, state.deviceId).Result;
                // A removed avatar must come back from the server as a null data URL.
                Assert.Equal("盯盘老王", saved.userName); Assert.Equal("价值投资", saved.bio); Assert.Null(saved.avatarDataUrl);
                // The window picks up the new name only after RefreshUserProfileAsync, and the
                // first menu item then shows it.
                ui.Do(() => form.RefreshUserProfileAsync()).Wait();
                Assert.Equal("当前账号：盯盘老王", ui.Do(() => form.ContextMenuStrip.Items[0].Text));
                ui.Do(form.ExitForAuthentication);
            }
        }

        /// <summary>
        /// First, in the real program, switching account from the account button's menu must clear
        /// the token and leave the login window open with the process alive. Then, in-process,
        /// signing out from the context menu must close the window and ask the context to exit.
        /// </summary>
        [Fact]
        public void Switch_account_leaves_the_login_open_and_sign_out_ends_the_window()
        {
            var api = World.Api(); var state = NewState(); var store = new AuthStore();
            store.SaveSession(state, World.SignUp(api, state, true));
            // Places the window at (300, 200) with the top bar shown, so the fixed screen points
            // below land on the account button and its menu.
            SaveTopBarAt(new WindowSettings { x = 300, y = 200 });
            using (Process program = Launch())
            {
                // Mono's WM_NAME is not what xdotool matches, so the shown windows' titles are read instead.
                Func<string, bool> shown = title => Xdotool("search --onlyvisible --name \"\" getwindowname %@").Split('\n').Contains(title);
                // Matches the floating window by its title among all visible windows.
                WaitFor(() => shown("盯盘喵"), "the floating window");
                Thread.Sleep(1000);
                // MainForm puts the account button 110 px from its right side and 49 px down, and opens its menu below it.
                Xdotool("mousemove 594 261 click 1");
                Thread.Sleep(1000);
                Xdotool("mousemove 650 333 click 1");
                // The cleared token in the store is read first, then the login window is looked
                // for.
                WaitFor(() => new AuthStore().LoadState().token == null, "the token to be cleared");
                WaitFor(() => shown("登录盯盘喵"), "the login window");
                // Waits a while longer so that an exit triggered by the switch would have happened
                // before HasExited is checked.
                Thread.Sleep(2000);
                Assert.False(program.HasExited);
                program.Kill();
            }
            using (var ui = Ui.Open())
            {
                var (context, form, _, _) = Float(ui, "sh600000");
                ui.Do(() => form.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "退出登录").PerformClick());
                // The window is disposed synchronously by the menu click, with no WaitFor.
                Assert.True(form.IsDisposed);
                // Both flags must be set: sign out was asked for, and the program exits after it
                // rather than reopening the login.
                Assert.True(context.SignOutRequested && context.ExitAfterSignOut);
            }
        }

        /// <summary>
        /// Logging in the same account on another device ends this device's token. The next
        /// heartbeat must report that, close the window and clear the token both in memory and in
        /// the store.
        /// </summary>
        [Fact]
        public void Heartbeat_ends_the_program_when_another_device_signs_in()
        {
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000");
                // The same account signs in on another device, which ends this device's token.
                api.PasswordLoginAsync(World.LastPhone, "float-password-1", "other-device").Wait();
                // Posted because the heartbeat raises a message box before closing the window.
                ui.Post(() => Call(context, "CheckHeartbeatAsync"));
                Assert.Contains("账号已在另一台设备登录", ui.Answer(DialogResult.OK));
                WaitFor(() => form.IsDisposed, "the window to close");
                // The shared state object itself is cleared, not just the saved copy.
                Assert.Null(state.token);
                Assert.Null(new AuthStore().LoadState().token);
            }
        }

        /// <summary>
        /// Sends real keys: F12 toggles the window, F2 shows it only while held, and Ctrl+Alt+D
        /// pins it. Dragging the top bar moves it and a drop near the right edge docks it. Return
        /// on a row opens its detail window, and Escape hides the window.
        /// </summary>
        [Fact]
        public void Hotkeys_show_pin_and_hide_the_window_and_keys_act_on_rows()
        {
            // Starts the window at (200, 200) so the drag below can grab the top bar at a known
            // point.
            SaveTopBarAt(new WindowSettings { x = 200, y = 200 });
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000");
                Func<bool> visible = () => ui.Do(() => form.Visible);
                // A short pause before the first key is sent.
                Thread.Sleep(500);
                Xdotool("key F12"); WaitFor(visible, "F12 to show");
                Xdotool("key F12"); WaitFor(() => !visible(), "F12 to hide");
                Xdotool("keydown F2"); WaitFor(visible, "F2 held");
                Xdotool("keyup F2"); WaitFor(() => !visible(), "F2 released");
                Xdotool("key ctrl+alt+d"); WaitFor(visible, "Ctrl+Alt+D to pin");
                // Dragging the top bar moves the window with the pointer, and a drop near the right side docks it there.
                Xdotool("mousemove 350 220 mousedown 1 sleep 0.5 mousemove 450 320 sleep 0.5 mouseup 1");
                // The pointer moved by (100, 100), so the window must move from (200, 200) to
                // (300, 300).
                WaitFor(() => ui.Do(() => form.Location) == new System.Drawing.Point(300, 300), "the window to follow the pointer");
                // The work area's right edge and the window width fix where the drop must land to
                // end near the right side.
                int right = ui.Do(() => Screen.FromControl(form).WorkingArea.Right), width = ui.Do(() => form.Width);
                // The window's left edge sits 150 px left of the grabbed pointer (450 − 300), so
                // dropping at 150 + right − width − 20 leaves the window 20 px short of the edge.
                // For example, right 1920 and width 300 put the pointer at 1750 and the window's
                // right edge at 1900.
                Xdotool($"mousemove 450 320 mousedown 1 sleep 0.5 mousemove {150 + right - width - 20} 320 sleep 0.5 mouseup 1");
                // Docking must snap the window flush, so its Right equals the work area's right
                // edge.
                WaitFor(() => ui.Do(() => form.Right) == right, "the window to dock at the right side");
                WaitFor(() => Rows(ui, form).Count == 1, "the row");
                ui.Do(() => typeof(MainForm).GetField("_selectedIndex", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 0));
                ui.Do(() => Call(form, "OnMainKeyDown", form, new KeyEventArgs(Keys.Return)));
                // The detail window's title must begin with the stock's name.
                Assert.Contains(ui.Do(() => Application.OpenForms.OfType<KlineForm>().Select(f => f.Text).ToList()), t => t.StartsWith("浦发银行"));
                ui.Do(() => Call(form, "OnMainKeyDown", form, new KeyEventArgs(Keys.Escape)));
                // Escape hides the window at once, checked without waiting.
                Assert.False(visible());
                ui.Do(form.ExitForAuthentication);
            }
        }

        /// <summary>
        /// Asks the server for the latest client release and checks its version, its download file
        /// name and the length of its checksum.
        /// </summary>
        [Fact]
        public void Client_version_query_reads_the_servers_latest_release()
        {
            ClientUpdateInfo update = World.Api().GetClientUpdateAsync().Result;
            Assert.Equal("3.0.0", update.version);
            Assert.EndsWith("AStockFloatWatch-3.0.0.zip", update.downloadUrl);
            // A SHA-256 digest is 32 bytes, written as 64 hexadecimal characters.
            Assert.Equal(64, update.sha256.Length);
        }

        /// <summary>
        /// A window moved to (300, 200) and closed must reopen there with the same watchlist in a
        /// new MainForm. With the saved window section removed, a new window must start at the
        /// default place.
        /// </summary>
        [Fact]
        public void Window_position_settings_and_watchlist_survive_a_restart()
        {
            using (var ui = Ui.Open())
            {
                var (context, form, api, state) = Float(ui, "sh600000", "sh510300");
                ui.Do(() => { form.Show(); form.Location = new System.Drawing.Point(300, 200); });
                // Closing through ExitForAuthentication is what writes the window's place to the
                // settings, checked on the next line.
                ui.Do(form.ExitForAuthentication);
                Assert.Equal(300, new ConfigStore().LoadSettings().window.x);
                // The new MainForm reuses the same client and state, so only what was saved to
                // disk carries over.
                var again = ui.Do(() => { var f = new MainForm(api, state); f.Show(); return f; });
                Assert.Equal(new System.Drawing.Point(300, 200), ui.Do(() => again.Location));
                Assert.Equal(new[] { "sh600000", "sh510300" }, ui.Do(() => Field<WatchlistConfig>(again, "_watchlist").symbols));
                ui.Do(again.ExitForAuthentication);
                // Settings without a window section start the window at the default place.
                var config = new ConfigStore(); AppSettings settings = config.LoadSettings(); settings.window = null; config.SaveSettings(settings);
                var fresh = ui.Do(() => { var f = new MainForm(api, state); f.Show(); return f; });
                // With no saved window section, the window starts at (80, 80).
                Assert.Equal(new System.Drawing.Point(80, 80), ui.Do(() => fresh.Location));
                ui.Do(fresh.ExitForAuthentication);
            }
        }
    }
}
