// Stand-in for the program's own server (sign-in, membership, watchlist, profile, client version,
// market minutes and breadth) and, behind CONNECT, for the HTTPS market feeds. Plain stand-in:
// no SMS is sent (send-code returns the code), and billing answers unpaid: only a test's own call
// to MarkOrderPaid, never an HTTP path, pays an order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandIn
{
    public sealed class StandInServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly X509Certificate2 _certificate;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object _gate = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, SentCode> _codes = new Dictionary<string, SentCode>();
        private readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>();
        private static readonly Dictionary<string, int> Plans = new Dictionary<string, int> { { "monthly", 600 }, { "yearly", 3900 }, { "lifetime", 9900 } };
        private readonly Random _random = new Random();
        private long _nextAccount = 1000, _nextOrder = 1;
        public readonly Market Market;
        public int Port { get; private set; }
        /// <summary>Every request line received, for tests that check what the client sent.</summary>
        public readonly List<string> Requests = new List<string>();

        public StandInServer(string dataPath, string pfxPath, string pfxPassword, int port = 0)
        {
            Market = new Market(dataPath);
            if (pfxPath != null && File.Exists(pfxPath)) _certificate = new X509Certificate2(pfxPath, pfxPassword, X509KeyStorageFlags.Exportable);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { _listener.Stop(); }

        /// <summary>The billing stand-in's only way to pay: marks the order paid and activates its account.</summary>
        public void MarkOrderPaid(string orderId)
        {
            lock (_gate)
            {
                Order order = _orders[orderId];
                order.status = "paid"; order.paidAtUtc = DateTime.UtcNow;
                Account account = _accounts.Values.First(a => a.Id == order.userId);
                account.Plan = order.planId;
                account.ExpiresUtc = order.planId == "lifetime" ? (DateTime?)null : DateTime.UtcNow.AddDays(order.planId == "yearly" ? 365 : 30);
            }
        }

        // ---- transport --------------------------------------------------------------------------
        private sealed class Request { public string Method, Path, Query, Host; public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); public string Body; }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string tlsHost = null;
                    while (true)
                    {
                        Request request = Read(stream);
                        if (request == null) return;
                        if (request.Method == "CONNECT")
                        {
                            Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                            var tls = new SslStream(stream, false);
                            tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                            stream = tls;
                            tlsHost = request.Path.Split(':')[0];
                            continue;
                        }
                        if (tlsHost != null) request.Host = tlsHost;
                        lock (Requests) Requests.Add(request.Method + " " + request.Host + request.Path + (request.Query.Length > 0 ? "?" + request.Query : ""));
                        int status; string contentType; byte[] body;
                        try { body = Route(request, out status, out contentType); }
                        catch (Exception ex) { status = 500; contentType = "application/json"; body = Encoding.UTF8.GetBytes(_json.Serialize(new { code = "server_error", message = ex.Message })); }
                        Write(stream, "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nConnection: keep-alive\r\n\r\n");
                        stream.Write(body, 0, body.Length);
                        stream.Flush();
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        private static Request Read(Stream stream)
        {
            var head = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                head.Add((byte)b);
                int n = head.Count;
                if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') break;
            }
            if (b < 0) return null;
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            var request = new Request { Method = first[0] };
            foreach (string line in lines.Skip(1)) { int colon = line.IndexOf(':'); if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim(); }
            string target = first[1];
            if (request.Method == "CONNECT") { request.Path = target; return request; }
            // Absolute-form, as sent to a proxy: http://host:port/path?query.
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) { var uri = new Uri(target); request.Host = uri.Host; target = uri.PathAndQuery; }
            else request.Host = (request.Headers.ContainsKey("Host") ? request.Headers["Host"] : "localhost").Split(':')[0];
            int question = target.IndexOf('?');
            request.Path = question < 0 ? target : target.Substring(0, question);
            request.Query = question < 0 ? "" : target.Substring(question + 1);
            string length;
            int size = request.Headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0;
            var body = new byte[size];
            for (int read = 0; read < size;) { int got = stream.Read(body, read, size - read); if (got <= 0) return null; read += got; }
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        private static void Write(Stream stream, string text) { byte[] data = Encoding.ASCII.GetBytes(text); stream.Write(data, 0, data.Length); }

        private static string Param(Request request, string name)
        {
            foreach (string pair in request.Query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq) == name) return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }

        // ---- routes ------------------------------------------------------------------------------
        private byte[] Route(Request request, out int status, out string contentType)
        {
            status = 200; contentType = "text/plain; charset=GBK";
            Encoding gbk = Encoding.GetEncoding("GBK");
            switch (request.Host)
            {
                case "qt.gtimg.cn": return gbk.GetBytes(Market.Quotes(request.Path.StartsWith("/q=") ? request.Path.Substring(3) : Param(request, "q") ?? ""));
                case "smartbox.gtimg.cn": return gbk.GetBytes(Market.Search(Param(request, "q") ?? ""));
            }
            contentType = "application/json; charset=utf-8";
            string text;
            if (request.Host == "web.ifzq.gtimg.cn")
                text = request.Path.EndsWith("/minute/query") ? Market.MinuteQuery(Param(request, "code")) : request.Path.EndsWith("/day/query") ? Market.DayQuery(Param(request, "code")) : Market.Kline(Param(request, "param"));
            else if (request.Host == "stock2.finance.sina.com.cn")
                text = request.Path.Contains("getGlobalFuturesMinLine") ? Market.GoldMinutes() : Market.GoldDaily();
            else
            {
                object result = Api(request, ref status);
                text = _json.Serialize(result);
            }
            return Encoding.UTF8.GetBytes(text);
        }

        private static object Error(ref int status, int code, string errorCode, string message, object retryAfter = null)
        {
            status = code;
            return new Dictionary<string, object> { { "code", errorCode }, { "message", message }, { "retryAfterSeconds", retryAfter } };
        }

        private object Api(Request request, ref int status)
        {
            var body = string.IsNullOrEmpty(request.Body) ? new Dictionary<string, object>() : _json.Deserialize<Dictionary<string, object>>(request.Body);
            Func<string, string> field = name => body.ContainsKey(name) && body[name] != null ? Convert.ToString(body[name]) : null;
            string path = request.Path.TrimStart('/');
            string route = request.Method + " " + path;
            lock (_gate)
            {
                switch (route)
                {
                    case "GET api/market/minutes":
                        var minutes = Market.Minutes(Param(request, "symbol"), Param(request, "date"));
                        return minutes == null ? Error(ref status, 404, "minutes_unavailable", "该日暂无分时数据") : new Dictionary<string, object> { { "data", minutes } };
                    case "GET api/market/breadth": return new Dictionary<string, object> { { "data", Market.Breadth() } };
                    case "GET api/client/latest":
                        string version = "3.0.0";
                        using (SHA256 sha = SHA256.Create())
                            return new { version, downloadUrl = "http://" + request.Host + ":" + Port + "/downloads/AStockFloatWatch-" + version + ".zip", sha256 = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("AStockFloatWatch-" + version)).Select(x => x.ToString("x2"))) };
                    case "POST api/auth/send-code": return SendCode(field("phone"), ref status);
                    case "POST api/auth/login": return SmsLogin(field("phone"), field("code"), field("newPassword"), ref status);
                    case "POST api/auth/password-login":
                        Account known;
                        if (!_accounts.TryGetValue(field("phone") ?? "", out known) || known.PasswordHash == null || known.PasswordHash != Hash(field("password") ?? ""))
                            return Error(ref status, 401, "invalid_credentials", "手机号或密码错误。");
                        return Session(known, NewToken(known));
                }
                Account account = Authorized(request);
                if (account == null) return Error(ref status, 401, "session_invalid", "登录状态已失效，请重新登录。");
                switch (route)
                {
                    case "POST api/auth/validate":
                    case "POST api/auth/heartbeat": return Session(account, account.Token);
                    case "POST api/auth/logout": account.Token = null; return new Dictionary<string, object>();
                    case "POST api/orders":
                        string plan = field("planId") ?? "";
                        if (!Plans.ContainsKey(plan)) return Error(ref status, 400, "invalid_plan", "套餐不存在。");
                        var order = new Order { orderId = "SO" + DateTime.UtcNow.ToString("yyyyMMdd") + (_nextOrder++).ToString("D6"), userId = account.Id, planId = plan, amountCents = Plans[plan], paymentProvider = field("paymentProvider") ?? "alipay", status = "pending", createdAtUtc = DateTime.UtcNow };
                        _orders[order.orderId] = order;
                        return new { checkoutUrl = "https://openapi.alipay.com/gateway.do?out_trade_no=" + order.orderId, order, paymentConfigured = false, message = "支付通道未接入，订单保持待支付。" };
                    case "GET api/watchlist": return Watchlist(account);
                    case "PUT api/watchlist":
                        if (Convert.ToInt32(body["revision"]) != account.WatchRevision) { status = 409; var current = Watchlist(account); current["code"] = "watchlist_conflict"; return current; }
                        account.Symbols = ((System.Collections.IEnumerable)body["symbols"] ?? new object[0]).Cast<object>().Select(x => Convert.ToString(x).ToLowerInvariant()).Distinct().Take(500).ToList();
                        account.WatchRevision++;
                        return Watchlist(account);
                    case "GET api/profile": return Profile(account);
                    case "PUT api/profile":
                        string name = (field("userName") ?? "").Trim(), bio = (field("bio") ?? "").Trim();
                        int nameLength = new System.Globalization.StringInfo(name).LengthInTextElements;
                        if (nameLength < 2 || nameLength > 20) return Error(ref status, 400, "invalid_user_name", "用户名须为2至20个字符。");
                        if (new System.Globalization.StringInfo(bio).LengthInTextElements > 120) return Error(ref status, 400, "invalid_bio", "个人简介最多120字。");
                        if (Convert.ToInt64(body["revision"]) != account.ProfileRevision) return Error(ref status, 409, "profile_conflict", "资料已在别处修改，请重新读取后再保存。");
                        string avatar = field("avatarDataUrl");
                        if (avatar != null && avatar.Length > 0 && !avatar.StartsWith("data:image/", StringComparison.Ordinal)) return Error(ref status, 400, "invalid_avatar", "头像格式不正确。");
                        account.UserName = name; account.Bio = bio;
                        // null keeps the avatar, an empty string resets it to the default.
                        if (avatar != null) account.Avatar = avatar.Length == 0 ? null : avatar;
                        account.ProfileRevision++;
                        return Profile(account);
                }
                if (request.Method == "POST" && path.StartsWith("api/orders/") && path.EndsWith("/status"))
                {
                    Order order;
                    if (!_orders.TryGetValue(Uri.UnescapeDataString(path.Substring(11, path.Length - 18)), out order) || order.userId != account.Id) return Error(ref status, 404, "order_not_found", "订单不存在。");
                    return new { order, entitlement = Entitlement(account), paymentConfigured = false };
                }
                return Error(ref status, 404, "not_found", "接口不存在。");
            }
        }

        // ---- sign-in -----------------------------------------------------------------------------
        private sealed class SentCode { public string Code; public DateTime SentUtc, ExpiresUtc; }
        private sealed class Account
        {
            public long Id; public string Phone, PasswordHash, Token, Plan, UserName, Bio, Avatar;
            public DateTime? ExpiresUtc;
            public int WatchRevision; public List<string> Symbols = new List<string>();
            public long ProfileRevision = 1;
        }
        public sealed class Order { public string orderId; public long userId; public string planId; public int amountCents; public string paymentProvider; public string status; public DateTime createdAtUtc; public DateTime? paidAtUtc; }

        private static bool ValidPhone(string phone) { return phone != null && phone.Length == 11 && phone.All(char.IsDigit); }

        private object SendCode(string phone, ref int status)
        {
            if (!ValidPhone(phone)) return Error(ref status, 400, "invalid_phone", "请输入正确的11位手机号。");
            SentCode sent;
            if (_codes.TryGetValue(phone, out sent) && (DateTime.UtcNow - sent.SentUtc).TotalSeconds < 60)
                return Error(ref status, 429, "code_cooldown", "验证码发送过于频繁，请稍后再试。", 60 - (int)(DateTime.UtcNow - sent.SentUtc).TotalSeconds);
            string code = _random.Next(1000000).ToString("D6");
            _codes[phone] = new SentCode { Code = code, SentUtc = DateTime.UtcNow, ExpiresUtc = DateTime.UtcNow.AddMinutes(5) };
            return new { retryAfterSeconds = 60, expiresInSeconds = 300, developmentCode = code };
        }

        private object SmsLogin(string phone, string code, string newPassword, ref int status)
        {
            SentCode sent;
            if (!ValidPhone(phone) || !_codes.TryGetValue(phone, out sent) || sent.Code != code || sent.ExpiresUtc < DateTime.UtcNow)
                return Error(ref status, 400, "invalid_code", "验证码错误或已过期。");
            if (newPassword != null && (newPassword.Length < 10 || newPassword.Length > 128 || newPassword.Trim().Length == 0))
                return Error(ref status, 400, "invalid_password", "密码须为10至128个字符。");
            _codes.Remove(phone);
            Account account;
            if (!_accounts.TryGetValue(phone, out account))
                _accounts[phone] = account = new Account { Id = ++_nextAccount, Phone = phone, UserName = "用户" + phone.Substring(7) };
            if (newPassword != null) account.PasswordHash = Hash(newPassword);
            return Session(account, NewToken(account));
        }

        /// <summary>One live token per account: a new sign-in ends the older device's session.</summary>
        private static string NewToken(Account account)
        {
            account.Token = Guid.NewGuid().ToString("N");
            return account.Token;
        }

        private Account Authorized(Request request)
        {
            string header;
            if (!request.Headers.TryGetValue("Authorization", out header) || !header.StartsWith("Bearer ")) return null;
            string token = header.Substring(7).Trim();
            return _accounts.Values.FirstOrDefault(a => a.Token != null && a.Token == token);
        }

        private static string Hash(string password) { using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("stand-in|" + password))); }

        private static object Session(Account account, string token)
        {
            return new { token, phoneMasked = account.Phone.Substring(0, 3) + "****" + account.Phone.Substring(7), serverTimeUtc = DateTime.UtcNow, heartbeatSeconds = 60, entitlement = Entitlement(account) };
        }

        private static object Entitlement(Account account)
        {
            bool active = account.Plan != null && (account.ExpiresUtc == null || account.ExpiresUtc > DateTime.UtcNow);
            if (!active) return new { active = false, status = "none", displayName = "未开通会员，请选择套餐", expiresAtUtc = (DateTime?)null, remainingDays = 0 };
            string name = account.Plan == "lifetime" ? "永久会员" : account.Plan == "yearly" ? "年卡会员" : "月卡会员";
            return new { active = true, status = account.Plan, displayName = name, expiresAtUtc = account.ExpiresUtc, remainingDays = account.ExpiresUtc == null ? 0 : (int)Math.Ceiling((account.ExpiresUtc.Value - DateTime.UtcNow).TotalDays) };
        }

        private static Dictionary<string, object> Watchlist(Account account) { return new Dictionary<string, object> { { "accountId", account.Id }, { "revision", account.WatchRevision }, { "symbols", account.Symbols.ToList() } }; }

        private static object Profile(Account account) { return new { userId = account.Id, userName = account.UserName, bio = account.Bio ?? "", avatarUrl = (string)null, avatarDataUrl = account.Avatar, revision = account.ProfileRevision }; }
    }

    public static class Program
    {
        /// <summary>StandInServer.exe DATA PFX PASSWORD [PORT]: prints the port it listens on, then serves until killed.</summary>
        public static void Main(string[] args)
        {
            var server = new StandInServer(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 0);
            server.Start();
            Console.WriteLine(server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
