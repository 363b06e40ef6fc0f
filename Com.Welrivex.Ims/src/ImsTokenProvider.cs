/*
 * Obtains an access token by posting appId and appSecret to the token URL, then keeps it in memory
 * with its computed UTC expiry. GetToken returns the cached token until it is within
 * TokenRefreshAheadSeconds of expiring, or requests a new one when forced. Invalidate empties the
 * cache. Every read and write of the token happens under one lock, so concurrent callers wait
 * while a single token request is in flight.
 */
using System;
using Com.Welrivex.Ims.model;

namespace Com.Welrivex.Ims
{
    /// <summary>
    /// 认证授权层：获取授权码并在进程内缓存。
    /// 临近失效时重新授权；服务端返回未登录错误时由调用方强制刷新一次。
    /// </summary>
    public class ImsTokenProvider
    {
        private readonly ImsHttp _http;
        private readonly ImsClientOptions _options;
        private readonly object _lock = new object();
        private string _token;
        /// <summary>
        /// MinValue means no expiry is known. Together with a null token, it marks an empty cache.
        /// </summary>
        private DateTime _expireAtUtc = DateTime.MinValue;

        public ImsTokenProvider(ImsHttp http, ImsClientOptions options)
        {
            if (http == null)
            {
                throw new ArgumentNullException("http");
            }
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            _http = http;
            _options = options;
        }

        /// <summary>
        /// 获取可用的授权码。有缓存且未临近失效时直接返回缓存值。
        /// </summary>
        public ImsResult<string> GetToken()
        {
            return GetToken(false);
        }

        /// <summary>
        /// 获取授权码。
        /// </summary>
        /// <param name="forceRefresh">强制重新授权，例如收到 401 后调用</param>
        public ImsResult<string> GetToken(bool forceRefresh)
        {
            // The HTTP request in RequestToken runs while the lock is held. A second caller
            // therefore waits and then reuses the token the first one obtained, unless it forces a
            // refresh.
            lock (_lock)
            {
                if (!forceRefresh && HasValidToken())
                {
                    // Cache hits return an empty message, unlike the message from a fresh request.
                    return ImsResult<string>.Ok(_token, string.Empty);
                }
                return RequestToken();
            }
        }

        /// <summary>
        /// 清除缓存的授权码，下次取用时重新授权。
        /// </summary>
        public void Invalidate()
        {
            lock (_lock)
            {
                _token = null;
                _expireAtUtc = DateTime.MinValue;
            }
        }

        private bool HasValidToken()
        {
            if (string.IsNullOrEmpty(_token))
            {
                return false;
            }
            // For example, ExpiresIn 7200 with a lead of 300 makes the token reusable for 6900
            // seconds after it was obtained. After that, the next call requests a new one.
            return DateTime.UtcNow < _expireAtUtc.AddSeconds(-_options.TokenRefreshAheadSeconds);
        }

        private ImsResult<string> RequestToken()
        {
            object body = new { appId = _options.AppId, appSecret = _options.AppSecret };
            // Uses the unauthenticated Post, so this request carries no X-Access-Token header.
            ImsResult<TokenResult> response = _http.Post<TokenResult>(_options.TokenUrl, body);
            if (!response.Success)
            {
                // A failed request clears the cache, so the next call tries the request again
                // instead of reusing an old token.
                _token = null;
                _expireAtUtc = DateTime.MinValue;
                return ImsResult<string>.Fail(response.Message, response.HttpStatusCode, response.ErrorCode);
            }
            if (response.Data == null)
            {
                return ImsResult<string>.Fail("认证响应缺少 result 数据对象", response.HttpStatusCode, null);
            }
            TokenResult tokenResult = response.Data;
            if (string.IsNullOrEmpty(tokenResult.Token))
            {
                return ImsResult<string>.Fail("认证响应中授权码为空", response.HttpStatusCode, null);
            }

            _token = tokenResult.Token;
            // Expiry is counted from when the response was processed here, not from when the
            // server issued the token.
            _expireAtUtc = DateTime.UtcNow.AddSeconds(tokenResult.ExpiresIn);
            return ImsResult<string>.Ok(_token, "授权成功，有效期 " + tokenResult.ExpiresIn + " 秒");
        }
    }
}
