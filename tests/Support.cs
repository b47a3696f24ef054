using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AStockFloatWatch.Tests
{
    /// <summary>
    /// One stand-in server for the whole run, started in-process; the program reaches it the way
    /// start.sh sets it up: auth.config.json beside the program and http(s)_proxy.
    /// </summary>
    public static class World
    {
        public static readonly StandInServer Server;
        private static int _phone = 1000;

        static World()
        {
            Server = new StandInServer(Environment.GetEnvironmentVariable("STANDIN_DATA"), Environment.GetEnvironmentVariable("STANDIN_PFX"), Environment.GetEnvironmentVariable("STANDIN_PFX_PASSWORD"));
            Server.Start();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Server.Port);
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + Server.Port);
            WriteConfig("http://localhost:" + Server.Port + "/");
        }

        public static void WriteConfig(string serverBaseUrl)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth.config.json"), "{\"serverBaseUrl\":\"" + serverBaseUrl + "\",\"requestTimeoutSeconds\":10}");
        }

        public static string NewPhone() { return "139" + Interlocked.Increment(ref _phone).ToString("D8"); }

        public static AuthApiClient Api() { return new AuthApiClient(new AuthStore().LoadConfiguration()); }

        /// <summary>Registers a new phone by SMS; with activate, pays a yearly order through the stand-in's own call.</summary>
        public static string LastPhone;

        public static AuthSessionResponse SignUp(AuthApiClient api, AuthLocalState state, bool activate, string password = null)
        {
            string phone = LastPhone = NewPhone();
            string code = api.SendCodeAsync(phone).Result.developmentCode;
            AuthSessionResponse session = api.LoginAsync(phone, code, state.deviceId, password).Result;
            state.token = session.token; state.phoneMasked = session.phoneMasked;
            if (!activate) return session;
            CreateOrderResponse order = api.CreateOrderAsync(session.token, state.deviceId, "yearly", "alipay").Result;
            Server.MarkOrderPaid(order.order.orderId);
            return api.ValidateAsync(session.token, state.deviceId).Result;
        }
    }

    /// <summary>Runs forms on their own STA thread with a message loop, as the program does.</summary>
    public sealed class Ui : IDisposable
    {
        private readonly Thread _thread;
        private Form _host;
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();

        private static Ui _shared;

        /// <summary>
        /// Mono posts every WinForms continuation to the first UI thread of the process, so all
        /// tests share one; disposing closes the test's forms and keeps the thread.
        /// </summary>
        public static Ui Open() { return _shared ?? (_shared = new Ui()); }

        private Ui()
        {
            // The stand-in is up before any form reaches for the network, whichever test runs first.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(World).TypeHandle);
            _thread = new Thread(() =>
            {
                _host = new Form { ShowInTaskbar = false, Opacity = 0, Size = new System.Drawing.Size(1, 1) };
                // Mono sets the thread that Invoke checks only after Load, so Shown marks the thread ready.
                _host.Shown += delegate { _ready.Set(); };
                Application.Run(_host);
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            Assert.True(_ready.Wait(20000), "UI thread did not start");
        }

        public T Do<T>(Func<T> action) { return (T)_host.Invoke(action); }
        public void Do(Action action) { _host.Invoke(action); }
        public void Type(object form, string field, string text) { Do(() => Field<TextBox>(form, field).Text = text); }
        public void Click(object form, string field) { Do(() => Field<Button>(form, field).PerformClick()); }

        /// <summary>Starts work on the UI thread without waiting, for calls that open a modal box.</summary>
        public void Post(Action action) { _host.BeginInvoke(action); }

        public void Dispose()
        {
            try { Do(() => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) if (form != _host) form.Dispose(); }); } catch { }
        }

        public static void WaitFor(Func<bool> condition, string what, int milliseconds = 20000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < end) { if (condition()) return; Thread.Sleep(100); }
            Assert.True(condition(), "timed out waiting for " + what);
        }

        /// <summary>Answers the message box that is open now and returns its text.</summary>
        public string Answer(DialogResult result)
        {
            Form box = null;
            WaitFor(() => (box = Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox")))) != null, "a message box");
            string text = Do(() => string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)) + " " + Field<string>(box, "msgbox_text"));
            Do(() => { box.DialogResult = result; box.Close(); });
            return text;
        }

        public static T Field<T>(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return (T)field.GetValue(target);
            }
            return default(T);
        }

        public static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return method.Invoke(target is Type ? null : target, args);
        }
    }
}
