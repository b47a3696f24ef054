/*
 * Runs the main window for a signed-in session and keeps the session checked with periodic
 * heartbeats. The constructor wires the form's account-action event, sizes and starts the
 * heartbeat timer, and ends the message loop when the form closes. Each tick calls HeartbeatAsync
 * and, on success, refreshes the watchlist and profile. Any failure shows a message and exits the
 * form. The _ending flag ensures sign-out or failure handling runs only once. SignOutRequested and
 * ExitAfterSignOut report the outcome to whoever ran this context.
 */
using System;
using System.Windows.Forms;

namespace AStockFloatWatch {
    public sealed class AuthenticatedApplicationContext:ApplicationContext{
        private readonly AuthApiClient _api;
        private readonly AuthStore _store;
        private readonly AuthLocalState _state;
        private readonly Timer _heartbeatTimer=new Timer();
        private readonly MainForm _mainForm;
        private bool _ending;
        public bool SignOutRequested{get;private set;}
        public bool ExitAfterSignOut{get;private set;}
        public AuthenticatedApplicationContext(AuthApiClient api,AuthStore store,AuthLocalState state,AuthSessionResponse session){
            _api=api;_store=store;_state=state;
            _mainForm=new MainForm(api,state);
            MainForm=_mainForm;
            // A user sign-out records the outcome flags and sets _ending. Later heartbeat ticks
            // then return without showing a failure message.
            _mainForm.AccountActionRequested+=delegate(bool exit){
                if(_ending)return;
                SignOutRequested=true;ExitAfterSignOut=exit;_ending=true;_heartbeatTimer.Stop();
                _mainForm.ExitForAuthentication();
            };
            // With no session the interval is 30 seconds; otherwise it is the server value with a
            // floor of 10. For example, 5 becomes 10 seconds and 60 stays 60 seconds, or 60000 ms.
            int seconds=session==null?30:Math.Max(10,session.heartbeatSeconds);
            _heartbeatTimer.Interval=seconds*1000;
            _heartbeatTimer.Tick+=async delegate{await CheckHeartbeatAsync();};
            _mainForm.FormClosed+=delegate{_heartbeatTimer.Stop();ExitThread();};
            // Show followed by Hide forces the form's handle to be created while leaving the form
            // hidden.
            _mainForm.Show();
            _mainForm.Hide();
            _mainForm.ShowHotkeyHint();
            _heartbeatTimer.Start();
        }
        private async System.Threading.Tasks.Task CheckHeartbeatAsync(){
            // Stopping the timer for the duration of the awaits keeps ticks from overlapping. The
            // finally block restarts it unless the app is ending or the form is disposed.
            if(_ending)return;_heartbeatTimer.Stop();
            try{
                AuthSessionResponse session=await _api.HeartbeatAsync(_state.token,_state.deviceId);
                if(session.entitlement==null||!session.entitlement.active){EndApplication("试用或会员已到期，请续费后重新打开软件。",false);return;}
                await _mainForm.RefreshSyncedWatchlistAsync();
                await _mainForm.RefreshUserProfileAsync();
            }catch(AuthApiException apiError){
                // A 401 also clears the stored token and phone. A 403 and other API errors leave
                // them in place and only change the message.
                bool invalid=apiError.StatusCode==401;
                if(invalid)_store.ClearSession(_state);
                string message=invalid?"账号已在另一台设备登录，或本机登录状态已失效。软件将退出。":apiError.StatusCode==403?"试用或会员已到期，请续费后重新打开软件。":"在线认证失败："+apiError.Message+"\r\n软件不允许离线使用，将立即退出。";
                EndApplication(message,invalid);
            }catch(Exception){EndApplication("无法连接认证服务器。软件不允许离线使用，将立即退出。",false);}
            finally{if(!_ending&&!_mainForm.IsDisposed)_heartbeatTimer.Start();}
        }
        private void EndApplication(string message,bool sessionInvalid){
            if(_ending)return;_ending=true;_heartbeatTimer.Stop();
            // The message box blocks until dismissed. The form is exited afterwards only if it has
            // not already been disposed.
            MessageBox.Show(_mainForm,message,"在线认证",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            if(!_mainForm.IsDisposed)_mainForm.ExitForAuthentication();
        }
        protected override void Dispose(bool disposing){if(disposing)_heartbeatTimer.Dispose();base.Dispose(disposing);}
    }
}
