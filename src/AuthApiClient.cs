/*
 * Wraps the authentication server's HTTP API around one HttpClient, built from AuthConfiguration
 * with a base address, a timeout and a fixed user agent. Each public method maps to one endpoint
 * and goes through one of three private senders: PostAsync for auth and order calls, and
 * SendProfileAsync or SendWatchlistAsync for GET and PUT. Request bodies are serialized to JSON
 * with JavaScriptSerializer. Failed responses become AuthApiException carrying the HTTP status, an
 * error code and a message, taken from the server's error JSON when it parses. Dispose releases
 * the HttpClient, so the instance is unusable afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AStockFloatWatch {
    public sealed class AuthApiClient : IDisposable {
        private readonly HttpClient _http;
        private readonly JavaScriptSerializer _json=new JavaScriptSerializer();
        public AuthApiClient(AuthConfiguration configuration){
            // UriKind.Absolute makes this throw if serverBaseUrl is not an absolute URI. The
            // relative paths below resolve against this base. AuthStore appends a trailing slash
            // because, with a base path ending in app/, a relative path is appended after app/.
            // Without the slash, the final app segment would be replaced.
            _http=new HttpClient{BaseAddress=new System.Uri(configuration.serverBaseUrl,System.UriKind.Absolute),Timeout=TimeSpan.FromSeconds(configuration.requestTimeoutSeconds)};
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("AStockFloatWatch/3.0");
        }
        /// <summary>
        /// The token and deviceId are passed as null, so PostAsync adds neither an Authorization
        /// header nor an X-Device-Id header.
        /// </summary>
        public Task<SendCodeResponse> SendCodeAsync(string phone){return PostAsync<SendCodeResponse>("api/auth/send-code",new{phone},null,null);}
        /// <summary>
        /// newPassword is serialized even when it is null. deviceName is the local machine name.
        /// </summary>
        public Task<AuthSessionResponse> LoginAsync(string phone,string code,string deviceId,string newPassword=null){return PostAsync<AuthSessionResponse>("api/auth/login",new{phone,code,newPassword=newPassword,deviceId,deviceName=Environment.MachineName},null,null);}
        /// <summary>
        /// Validate and heartbeat send the token as a bearer header and the device id in the JSON
        /// body. They send no X-Device-Id header, because PostAsync gets null for it.
        /// </summary>
        public Task<AuthSessionResponse> ValidateAsync(string token,string deviceId){return PostAsync<AuthSessionResponse>("api/auth/validate",new{deviceId},token,null);}
        public Task<AuthSessionResponse> PasswordLoginAsync(string phone,string password,string deviceId){return PostAsync<AuthSessionResponse>("api/auth/password-login",new{phone,password,deviceId,deviceName=Environment.MachineName,clientPlatform="desktop"},null,null);}
        public Task<AuthSessionResponse> HeartbeatAsync(string token,string deviceId){return PostAsync<AuthSessionResponse>("api/auth/heartbeat",new{deviceId},token,null);}
        /// <summary>
        /// This is an unauthenticated GET. A non-success status throws HttpRequestException from
        /// EnsureSuccessStatusCode, not AuthApiException.
        /// </summary>
        public async System.Threading.Tasks.Task<ClientUpdateInfo> GetClientUpdateAsync(){
            using(var response=await _http.GetAsync("api/client/latest").ConfigureAwait(false)){
                response.EnsureSuccessStatusCode();
                return _json.Deserialize<ClientUpdateInfo>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }
        /// <summary>
        /// Using object as the type argument makes PostAsync return without deserializing the
        /// response.
        /// </summary>
        public async System.Threading.Tasks.Task LogoutAsync(string token,string deviceId){ await PostAsync<object>("api/auth/logout",new{deviceId},token,null).ConfigureAwait(false);}
        public Task<CreateOrderResponse> CreateOrderAsync(string token,string deviceId,string planId,string paymentProvider){return PostAsync<CreateOrderResponse>("api/orders",new{planId,paymentProvider},token,deviceId);}
        /// <summary>
        /// The order id is escaped, so characters such as a slash stay inside one path segment. The
        /// device id goes both in the body and in the header.
        /// </summary>
        public Task<OrderStatusResponse> GetOrderStatusAsync(string token,string deviceId,string orderId){return PostAsync<OrderStatusResponse>("api/orders/"+Uri.EscapeDataString(orderId)+"/status",new{deviceId},token,deviceId);}
        public Task<SyncedWatchlist> GetWatchlistAsync(string token,string deviceId){return SendWatchlistAsync(HttpMethod.Get,token,deviceId,null);}
        public Task<UserProfileData> GetProfileAsync(string token,string deviceId){return SendProfileAsync(HttpMethod.Get,token,deviceId,null);}
        public Task<UserProfileData> UpdateProfileAsync(string token,string deviceId,string userName,string bio,string avatarDataUrl,long revision){return SendProfileAsync(HttpMethod.Put,token,deviceId,new{userName=userName,bio=bio,avatarDataUrl=avatarDataUrl,revision=revision});}
        /// <summary>
        /// Always sets the bearer and device headers, without the blank checks PostAsync applies. A
        /// body is attached only when one is given, so a GET carries no content.
        /// </summary>
        private async Task<UserProfileData> SendProfileAsync(HttpMethod method,string token,string deviceId,object body){
            using(var request=new HttpRequestMessage(method,"api/profile")){
                request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
                request.Headers.Add("X-Device-Id",deviceId);
                if(body!=null)request.Content=new StringContent(_json.Serialize(body),System.Text.Encoding.UTF8,"application/json");
                using(var response=await _http.SendAsync(request).ConfigureAwait(false)){
                    string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A 404 gets a fixed message saying the server does not yet support profiles.
                    // Other failures use the server's message when the error JSON parses, or a
                    // generic text otherwise. The code falls back to profile_unavailable.
                    if(!response.IsSuccessStatusCode){AuthApiError error=null;try{error=_json.Deserialize<AuthApiError>(text);}catch{}throw new AuthApiException((int)response.StatusCode,error?.code??"profile_unavailable",response.StatusCode==System.Net.HttpStatusCode.NotFound?"服务器尚不支持用户资料，请先更新服务端。":error?.message??"用户资料暂不可用。",null);}
                    return _json.Deserialize<UserProfileData>(text);
                }
            }
        }
        /// <summary>
        /// The revision is sent together with the symbols. A conflicting reply comes back as data,
        /// as described in SendWatchlistAsync.
        /// </summary>
        public Task<SyncedWatchlist> PutWatchlistAsync(string token,string deviceId,int revision,List<string> symbols){return SendWatchlistAsync(HttpMethod.Put,token,deviceId,new{revision,symbols});}
        private async Task<SyncedWatchlist> SendWatchlistAsync(HttpMethod method,string token,string deviceId,object body){
            using(var request=new HttpRequestMessage(method,"api/watchlist")){
                request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
                request.Headers.Add("X-Device-Id",deviceId);
                if(body!=null)request.Content=new StringContent(_json.Serialize(body),System.Text.Encoding.UTF8,"application/json");
                using(var response=await _http.SendAsync(request).ConfigureAwait(false)){
                    string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // 409 Conflict is not thrown. Its body is deserialized like a success, so the
                    // caller receives the server's SyncedWatchlist. Other failures ignore any
                    // server error body.
                    if(!response.IsSuccessStatusCode&&response.StatusCode!=System.Net.HttpStatusCode.Conflict)throw new AuthApiException((int)response.StatusCode,"watchlist_unavailable","自选同步暂不可用。",null);
                    return _json.Deserialize<SyncedWatchlist>(text);
                }
            }
        }
        /// <summary>
        /// The whole response is read as text before the status check, so the same text can be
        /// parsed either as an error or as the result.
        /// </summary>
        private async Task<T> PostAsync<T>(string path,object body,string token,string deviceId){
            string json=_json.Serialize(body);
            using(var request=new HttpRequestMessage(HttpMethod.Post,path)){
                request.Content=new StringContent(json,System.Text.Encoding.UTF8,"application/json");
                if(!string.IsNullOrWhiteSpace(token))request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
                if(!string.IsNullOrWhiteSpace(deviceId))request.Headers.Add("X-Device-Id",deviceId);
                using(var response=await _http.SendAsync(request).ConfigureAwait(false)){
                    string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if(!response.IsSuccessStatusCode){
                        // An empty or non-JSON error body is ignored. The exception then uses
                        // server_error and a generic message, and RetryAfterSeconds stays null.
                        AuthApiError error=null;try{error=_json.Deserialize<AuthApiError>(text);}catch{}
                        throw new AuthApiException((int)response.StatusCode,error?.code??"server_error",error?.message??"服务器请求失败。",error?.retryAfterSeconds);
                    }
                    // When T is object, this returns null without parsing. Otherwise the text is
                    // deserialized into T.
                    return typeof(T)==typeof(object)?default(T):_json.Deserialize<T>(text);
                }
            }
        }
        public void Dispose(){_http.Dispose();}
    }
}
