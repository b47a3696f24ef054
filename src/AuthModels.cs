/*
 * Plain data types for the auth server and local storage. They cover configuration read from disk,
 * request and response shapes that AuthApiClient deserializes, the persisted session state, and
 * the exception that client throws for failed calls.
 */
using System;
using System.Collections.Generic;

namespace AStockFloatWatch {
    public sealed class AuthConfiguration {
        /// <summary>
        /// These defaults apply when auth.config.json is missing or unusable. AuthStore replaces a
        /// timeout below 3 with 10 and appends a trailing slash to the URL.
        /// </summary>
        public string serverBaseUrl { get; set; } = "http://127.0.0.1:5088/";
        public int requestTimeoutSeconds { get; set; } = 10;
        public string paymentProvider { get; set; } = "alipay";
        public string officialPaymentUrl { get; set; } = "";
    }
    public sealed class ClientUpdateInfo {
        public string version { get; set; }
        public string downloadUrl { get; set; }
        public string sha256 { get; set; }
    }
    public sealed class UserProfileData {
        public long userId { get; set; }
        public string userName { get; set; }
        public string bio { get; set; }
        public string avatarUrl { get; set; }
        /// <summary>
        /// UpdateProfileAsync sends avatarDataUrl, not avatarUrl, together with revision.
        /// </summary>
        public string avatarDataUrl { get; set; }
        public long revision { get; set; }
    }
    /// <summary>
    /// AuthStore persists this to auth.session.json. deviceId is recomputed on every load, and
    /// ClearSession nulls token and phoneMasked.
    /// </summary>
    public sealed class AuthLocalState {
        public string deviceId { get; set; }
        public string token { get; set; }
        public string phoneMasked { get; set; }
    }
    public sealed class AuthEntitlement {
        public bool active { get; set; }
        public string status { get; set; }
        public string displayName { get; set; }
        public DateTime? expiresAtUtc { get; set; }
        public int remainingDays { get; set; }
    }
    public sealed class AuthSessionResponse {
        public string token { get; set; }
        public string phoneMasked { get; set; }
        public string deviceId { get; set; }
        public DateTime serverTimeUtc { get; set; }
        /// <summary>
        /// AuthenticatedApplicationContext uses this value as its heartbeat interval, with a floor
        /// of 10 seconds.
        /// </summary>
        public int heartbeatSeconds { get; set; }
        public AuthEntitlement entitlement { get; set; }
    }
    public sealed class SyncedWatchlist {
        public long accountId { get; set; }
        public int revision { get; set; }
        public string code { get; set; }
        /// <summary>
        /// The list is initialized, so a newly constructed instance never has null symbols.
        /// </summary>
        public List<string> symbols { get; set; } = new List<string>();
    }
    public sealed class SendCodeResponse {
        public int retryAfterSeconds { get; set; }
        public int expiresInSeconds { get; set; }
        public string developmentCode { get; set; }
    }
    public sealed class OrderInfo {
        public string orderId { get; set; }
        public long userId { get; set; }
        public string planId { get; set; }
        public int amountCents { get; set; }
        public string paymentProvider { get; set; }
        public string status { get; set; }
        public DateTime createdAtUtc { get; set; }
        public DateTime? paidAtUtc { get; set; }
    }
    public sealed class CreateOrderResponse {
        public string checkoutUrl { get; set; }
        public OrderInfo order { get; set; }
        public bool paymentConfigured { get; set; }
        public string message { get; set; }
    }
    public sealed class OrderStatusResponse {
        public OrderInfo order { get; set; }
        public AuthEntitlement entitlement { get; set; }
        public bool paymentConfigured { get; set; }
    }
    public sealed class AuthApiError {
        public string code { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Nullable, so a missing field stays distinct from zero. PostAsync copies it into
        /// AuthApiException.
        /// </summary>
        public int? retryAfterSeconds { get; set; }
    }
    /// <summary>
    /// AuthApiClient throws this for non-success responses. StatusCode is the HTTP status; the
    /// context treats 401 and 403 specially. ErrorCode is the server's code or a client fallback,
    /// and Message is text shown to the user.
    /// </summary>
    public sealed class AuthApiException:Exception {
        public int StatusCode { get; private set; }
        public string ErrorCode { get; private set; }
        public int? RetryAfterSeconds { get; private set; }
        public AuthApiException(int statusCode,string errorCode,string message,int? retryAfterSeconds=null):base(message){StatusCode=statusCode;ErrorCode=errorCode;RetryAfterSeconds=retryAfterSeconds;}
    }
}
