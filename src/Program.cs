using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    internal static class Program
    {
        /// <summary>
        /// Signs in (a stored token is validated first), checks the membership, runs the floating
        /// window, and after a sign-out goes back to the login unless the user chose to exit.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var store = new AuthStore();
            AuthConfiguration configuration = store.LoadConfiguration();
            AuthLocalState state = store.LoadState();
            using (var api = new AuthApiClient(configuration))
            {
                // Blocking calls run on the thread pool, so no continuation waits for this thread.
                while (true)
                {
                    AuthSessionResponse session = null;
                    if (!string.IsNullOrWhiteSpace(state.token))
                    {
                        try { session = Task.Run(() => api.ValidateAsync(state.token, state.deviceId)).GetAwaiter().GetResult(); }
                        catch (AuthApiException ex) { if (ex.StatusCode == 401) store.ClearSession(state); }
                        catch (Exception) { }
                    }
                    if (session == null)
                    {
                        using (var login = new LoginForm(api, state))
                        {
                            if (login.ShowDialog() != DialogResult.OK || login.Session == null) return;
                            session = login.Session;
                        }
                    }
                    store.SaveSession(state, session);
                    if (session.entitlement == null || !session.entitlement.active)
                    {
                        using (var membership = new MembershipForm(api, configuration, state, session))
                        {
                            DialogResult result = membership.ShowDialog();
                            if (result == DialogResult.Retry) { store.ClearSession(state); continue; }
                            if (result != DialogResult.OK) return;
                            session = membership.Session;
                        }
                    }
                    using (var context = new AuthenticatedApplicationContext(api, store, state, session))
                    {
                        Application.Run(context);
                        // Mono leaves the quit message of ExitThread queued; drained here, it cannot end the next login dialog.
                        Application.DoEvents();
                        if (!context.SignOutRequested) return;
                        try { Task.Run(() => api.LogoutAsync(state.token, state.deviceId)).GetAwaiter().GetResult(); } catch { }
                        store.ClearSession(state);
                        if (context.ExitAfterSignOut) return;
                    }
                }
            }
        }
    }
}
