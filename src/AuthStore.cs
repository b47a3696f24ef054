/*
 * Persists auth configuration and session on disk. Configuration is read from auth.config.json
 * next to the executable, and session state from auth.session.json under the user's local
 * application data folder. The constructor creates that folder so later writes have a directory.
 * LoadState stamps the state with a device id hashed from machine and user identifiers.
 * SaveSession and ClearSession update the same object and write it back.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace AStockFloatWatch {
    public sealed class AuthStore {
        private readonly string _directory;
        private readonly string _statePath;
        private readonly string _configPath;
        private readonly JavaScriptSerializer _json=new JavaScriptSerializer();
        public AuthStore(){
            _directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AStockFloatWatch");
            _statePath=Path.Combine(_directory,"auth.session.json");
            _configPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"auth.config.json");
            Directory.CreateDirectory(_directory);
        }
        public AuthConfiguration LoadConfiguration(){
            // Any read or parse error, or a blank URL, falls back to the built-in defaults instead
            // of throwing.
            try{
                if(File.Exists(_configPath)){
                    AuthConfiguration config=_json.Deserialize<AuthConfiguration>(File.ReadAllText(_configPath,Encoding.UTF8));
                    if(config!=null&&!string.IsNullOrWhiteSpace(config.serverBaseUrl)){
                        if(!config.serverBaseUrl.EndsWith("/"))config.serverBaseUrl+="/";
                        // Timeouts below 3 seconds, including zero and negatives, reset to 10. For
                        // example, 2 becomes 10 and 3 stays 3.
                        if(config.requestTimeoutSeconds<3)config.requestTimeoutSeconds=10;
                        return config;
                    }
                }
            }catch{}
            return new AuthConfiguration();
        }
        public AuthLocalState LoadState(){
            AuthLocalState state=null;
            try{if(File.Exists(_statePath))state=_json.Deserialize<AuthLocalState>(File.ReadAllText(_statePath,Encoding.UTF8));}catch{}
            if(state==null)state=new AuthLocalState();
            string deviceId=GetStableDeviceId();
            // A state file carried over from another machine or user receives the local id. The
            // file is rewritten only when the id differs.
            if(!string.Equals(state.deviceId,deviceId,StringComparison.Ordinal)){state.deviceId=deviceId;SaveState(state);}
            return state;
        }
        public void SaveSession(AuthLocalState state,AuthSessionResponse session){
            // A blank token in the response keeps the stored token. phoneMasked is overwritten
            // even when the response has null.
            if(!string.IsNullOrWhiteSpace(session.token))state.token=session.token;
            state.phoneMasked=session.phoneMasked;
            SaveState(state);
        }
        public void ClearSession(AuthLocalState state){state.token=null;state.phoneMasked=null;SaveState(state);}
        private static string GetStableDeviceId(){
            string machineGuid=null;
            // Reads MachineGuid from the 64-bit registry view, so a 32-bit process sees the same
            // value. Any failure leaves the value null.
            try{using(RegistryKey key=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))machineGuid=Convert.ToString(key==null?null:key.GetValue("MachineGuid"));}catch{}
            string sid=null;
            try {
                var identity=System.Security.Principal.WindowsIdentity.GetCurrent();
                if(identity!=null&&identity.User!=null)
                    sid=identity.User.Value;
            }catch{}
            // A missing GUID or SID falls back to the machine name or user name. The fixed first
            // element is part of the hashed text, so changing it changes every id.
            string seed=string.Join("|",new string[]{"AStockFloatWatch.Device.v1",machineGuid??Environment.MachineName,sid??Environment.UserName});
            using(SHA256 sha=SHA256.Create()){
                byte[] hash=sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                StringBuilder text=new StringBuilder(hash.Length*2);
                // Hex-encodes the 32-byte SHA-256 digest into 64 lowercase characters.
                foreach(byte item in hash)text.Append(item.ToString("x2"));
                return text.ToString();
            }
        }
        private void SaveState(AuthLocalState state){
            // Overwrites the whole file as UTF-8 without a byte-order mark.
            File.WriteAllText(_statePath,_json.Serialize(state),new UTF8Encoding(false));
        }
    }
}
