/*
 * Holds the IMS client's settings: endpoint addresses, the appId/appSecret credential pair, the
 * HTTP timeout and how early a cached token is renewed. FromAppConfig reads each property from an
 * application-config key and falls back to a built-in default when the key is blank. Validate then
 * reports the first required value that is missing. The production client calls Validate in its
 * constructor and throws on a non-null message. The same options object is then shared by the HTTP
 * wrapper and the token provider.
 */
namespace Com.Welrivex.Ims
{
    /// <summary>
    /// IMS 生产接口客户端配置。
    /// 默认从应用程序配置文件读取。
    /// </summary>
    public class ImsClientOptions
    {
        /// <summary>认证授权地址默认值</summary>
        private const string DefaultTokenUrl = "https://ims-a.example/ims-boot/sys/oauth/token";
        /// <summary>排产明细查询地址默认值</summary>
        private const string DefaultScheduleUrl = "https://ims-b.example/ims-boot/mrp/imsMrpProductionOrder/scheduleDetails";
        /// <summary>生产完成提交地址默认值</summary>
        private const string DefaultCompleteUrl = "https://ims-a.example/ims-boot/mrp/imsMrpProductionOrder/completeDetails";

        /// <summary>认证授权地址</summary>
        public string TokenUrl { get; set; }

        /// <summary>应用 ID（appId，凭证）</summary>
        public string AppId { get; set; }

        /// <summary>应用密钥（appSecret，凭证）</summary>
        public string AppSecret { get; set; }

        /// <summary>排产明细查询地址</summary>
        public string ScheduleUrl { get; set; }

        /// <summary>生产完成提交地址</summary>
        public string CompleteUrl { get; set; }

        /// <summary>HTTP 请求超时（毫秒），默认 30 秒。</summary>
        public int RequestTimeoutMs { get; set; }

        /// <summary>授权码失效前提前刷新的秒数。临近失效时自动重新授权。</summary>
        public int TokenRefreshAheadSeconds { get; set; }

        /// <summary>
        /// A directly constructed instance gets the same 30000 ms timeout and 300 s refresh lead as
        /// the config fallbacks. Its addresses and credentials stay null, so Validate fails until
        /// they are set.
        /// </summary>
        public ImsClientOptions()
        {
            RequestTimeoutMs = 30000;
            TokenRefreshAheadSeconds = 300;
        }

        /// <summary>
        /// 从应用程序配置文件读取配置，读不到时回退到正式环境默认地址。
        /// </summary>
        public static ImsClientOptions FromAppConfig()
        {
            // AppId and AppSecret fall back to an empty string. A config without them therefore
            // yields options that Validate rejects, not a usable client.
            return new ImsClientOptions
            {
                TokenUrl = GetValue("ImsTokenUrl", DefaultTokenUrl),
                AppId = GetValue("ImsAppId", string.Empty),
                AppSecret = GetValue("ImsAppSecret", string.Empty),
                ScheduleUrl = GetValue("ImsScheduleUrl", DefaultScheduleUrl),
                CompleteUrl = GetValue("ImsCompleteUrl", DefaultCompleteUrl),
                RequestTimeoutMs = GetIntValue("ImsRequestTimeoutMs", 30000),
                TokenRefreshAheadSeconds = GetIntValue("ImsTokenRefreshAheadSeconds", 300),
            };
        }

        /// <summary>
        /// 校验必要配置是否完整。
        /// </summary>
        /// <returns>配置缺失的错误描述；配置完整时返回 null。</returns>
        public string Validate()
        {
            // Checks run in a fixed order, and only the first missing item is reported. Blank or
            // whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(AppId))
            {
                return "缺少配置项 ImsAppId（应用 ID）";
            }
            if (string.IsNullOrWhiteSpace(AppSecret))
            {
                return "缺少配置项 ImsAppSecret（应用密钥）";
            }
            if (string.IsNullOrWhiteSpace(TokenUrl))
            {
                return "缺少配置项 ImsTokenUrl（认证授权地址）";
            }
            if (string.IsNullOrWhiteSpace(ScheduleUrl))
            {
                return "缺少配置项 ImsScheduleUrl（排产明细地址）";
            }
            if (string.IsNullOrWhiteSpace(CompleteUrl))
            {
                return "缺少配置项 ImsCompleteUrl（生产完成地址）";
            }
            return null;
        }

        private static string GetValue(string key, string defaultValue)
        {
            string value = Com.Common.AppConfigHelper.GetValueByKey(key);
            // Whitespace-only values are treated as absent. Present values are trimmed before use.
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        private static int GetIntValue(string key, int defaultValue)
        {
            string text = Com.Common.AppConfigHelper.GetValueByKey(key);
            int value;
            // Unparsable, zero or negative values fall back to the default. For
            // ImsRequestTimeoutMs, "0", "-5" and "abc" all give 30000.
            if (!string.IsNullOrWhiteSpace(text) && int.TryParse(text.Trim(), out value) && value > 0)
            {
                return value;
            }
            return defaultValue;
        }
    }
}
