/*
 * Reads the exe config's appSettings into a typed object and writes them back. Load fills each
 * property through GetString, GetInt or GetBool, which fall back to defaults and clamp numbers to
 * a range. ToOptions passes the connection and token subset to the IMS client. Save writes each
 * property through SetValue, which saves the config file and refreshes the cache so later reads
 * see the new values. The static SysRunModel and ConnectionName read the run mode straight from
 * config, and SqlDb uses them to pick its connection.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace Com.Welrivex.Ims.MainForm
{
    /// <summary>
    /// 集中管理 exe.config 中的 AppSettingKeys（IMS 开放接口凭证、接口地址、轮询与提交参数）。
    /// </summary>
    internal sealed class AppSettings
    {
        /// <summary>
        /// KeySysRunModel is only read, through the static SysRunModel; Save never writes it, so
        /// the run mode can only be changed in the config file itself.
        /// </summary>
        public const string KeySysRunModel = "SysRunModel";
        public const string KeySysUpdateUrl = "SysUpdateUrl";

        // IMS 开放平台
        public const string KeyTokenUrl = "ImsTokenUrl";
        public const string KeyAppId = "ImsAppId";
        public const string KeyAppSecret = "ImsAppSecret";
        public const string KeyScheduleUrl = "ImsScheduleUrl";
        public const string KeyCompleteUrl = "ImsCompleteUrl";
        public const string KeyRequestTimeoutMs = "ImsRequestTimeoutMs";
        public const string KeyTokenRefreshAheadSeconds = "ImsTokenRefreshAheadSeconds";

        // 业务参数
        public const string KeyPageSize = "ImsPageSize";
        public const string KeyPollSeconds = "ImsPollSeconds";
        public const string KeyAutoSubmit = "ImsAutoSubmit";
        public const string KeyConfirmMissingFields = "ImsConfirmMissingFields";
        public const string KeyTaskRetentionDays = "ImsTaskRetentionDays";
        public const string KeyTaskCleanupHours = "ImsTaskCleanupHours";

        /// <summary>
        /// Load uses these defaults when the key is missing or blank, so a URL that was saved as an
        /// empty string also reads back as its default.
        /// </summary>
        public const string DefaultTokenUrl = "https://ims-host.example/ims-boot/sys/oauth/token";
        public const string DefaultScheduleUrl =
            "https://ims-host2.example/ims-boot/mrp/imsMrpProductionOrder/scheduleDetails";
        public const string DefaultCompleteUrl =
            "https://ims-host.example/ims-boot/mrp/imsMrpProductionOrder/completeDetails";

        public string TokenUrl { get; set; }
        public string SysUpdateUrl { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public string ScheduleUrl { get; set; }
        public string CompleteUrl { get; set; }
        public int RequestTimeoutMs { get; set; }
        public int TokenRefreshAheadSeconds { get; set; }
        public int PageSize { get; set; }
        public int PollSeconds { get; set; }
        public bool AutoSubmit { get; set; }
        public bool ConfirmMissingFields { get; set; }
        public int TaskRetentionDays { get; set; }
        public int TaskCleanupHours { get; set; }

        /// <summary>
        /// These defaults match the fallbacks Load passes, so a directly constructed instance has
        /// the same numbers and flags, while its string properties stay null until Load or a caller
        /// sets them.
        /// </summary>
        public AppSettings()
        {
            RequestTimeoutMs = 30000;
            TokenRefreshAheadSeconds = 300;
            PageSize = 50;
            PollSeconds = 30;
            AutoSubmit = true;
            ConfirmMissingFields = false;
            TaskRetentionDays = 15;
            TaskCleanupHours = 24;
        }

        /// <summary>
        /// 通过 SysRunModel 判断运行模式，决定连接开发库还是生产库。
        /// </summary>
        public static string SysRunModel => GetString(KeySysRunModel, "开发");

        /// <summary>当前模式对应的数据库连接名（开发模式 -> Dev，生产模式 -> Prod）。</summary>
        public static string ConnectionName => SysRunModel == "生产" ? "Prod" : "Dev";

        /// <summary>
        /// Out-of-range numbers are clamped, not rejected: ImsPollSeconds "2" reads as 5, "99999"
        /// reads as 3600, and "abc" or a missing key reads as 30.
        /// </summary>
        public static AppSettings Load()
        {
            return new AppSettings
            {
                SysUpdateUrl = GetString(KeySysUpdateUrl, string.Empty),
                TokenUrl = GetString(KeyTokenUrl, DefaultTokenUrl),
                AppId = GetString(KeyAppId, string.Empty),
                AppSecret = GetString(KeyAppSecret, string.Empty),
                ScheduleUrl = GetString(KeyScheduleUrl, DefaultScheduleUrl),
                CompleteUrl = GetString(KeyCompleteUrl, DefaultCompleteUrl),
                RequestTimeoutMs = GetInt(KeyRequestTimeoutMs, 30000, 1000, 600000),
                TokenRefreshAheadSeconds = GetInt(KeyTokenRefreshAheadSeconds, 300, 0, 86400),
                PageSize = GetInt(KeyPageSize, 50, ImsProductionClient.MinSchedulePageSize, ImsProductionClient.MaxSchedulePageSize),
                PollSeconds = GetInt(KeyPollSeconds, 30, 5, 3600),
                AutoSubmit = GetBool(KeyAutoSubmit, true),
                ConfirmMissingFields = GetBool(KeyConfirmMissingFields, false),
                TaskRetentionDays = GetInt(KeyTaskRetentionDays, 15, 1, 3650),
                TaskCleanupHours = GetInt(KeyTaskCleanupHours, 24, 1, 168)
            };
        }

        /// <summary>把凭证映射到 ImsClientOptions 调用选项。</summary>
        public ImsClientOptions ToOptions()
        {
            // Only the seven connection and token fields go to the client; page size, polling,
            // submit flags and cleanup settings stay on this object.
            return new ImsClientOptions
            {
                TokenUrl = TokenUrl,
                AppId = AppId,
                AppSecret = AppSecret,
                ScheduleUrl = ScheduleUrl,
                CompleteUrl = CompleteUrl,
                RequestTimeoutMs = RequestTimeoutMs,
                TokenRefreshAheadSeconds = TokenRefreshAheadSeconds
            };
        }

        /// <summary>将当前配置回写到 exe.config；写完刷新 appSettings 节使读取生效。</summary>
        public void Save()
        {
            // Each SetValue call opens, saves and refreshes the config file on its own, so if one
            // throws, the keys before it are already written; a null string property is stored as
            // empty text, which Load then reads back as that key's default.
            SetValue(KeySysUpdateUrl, SysUpdateUrl);
            SetValue(KeyTokenUrl, TokenUrl);
            SetValue(KeyAppId, AppId);
            SetValue(KeyAppSecret, AppSecret);
            SetValue(KeyScheduleUrl, ScheduleUrl);
            SetValue(KeyCompleteUrl, CompleteUrl);
            SetValue(KeyRequestTimeoutMs, RequestTimeoutMs.ToString());
            SetValue(KeyTokenRefreshAheadSeconds, TokenRefreshAheadSeconds.ToString());
            SetValue(KeyPageSize, PageSize.ToString());
            SetValue(KeyPollSeconds, PollSeconds.ToString());
            // These are written as bool.TrueString or FalseString, which GetBool's bool.TryParse
            // reads back.
            SetValue(KeyAutoSubmit, AutoSubmit ? bool.TrueString : bool.FalseString);
            SetValue(KeyConfirmMissingFields, ConfirmMissingFields ? bool.TrueString : bool.FalseString);
            SetValue(KeyTaskRetentionDays, TaskRetentionDays.ToString());
            SetValue(KeyTaskCleanupHours, TaskCleanupHours.ToString());
        }

        /// <summary>
        /// A whitespace-only value counts as missing; any other value comes back trimmed, so " abc
        /// " reads as "abc".
        /// </summary>
        public static string GetString(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        public static int GetInt(string key, int defaultValue, int min, int max)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(value))
            {
                int parsed;
                if (int.TryParse(value.Trim(), out parsed))
                {
                    // Only parsed values are clamped; the default is returned as given and is not
                    // checked against min and max.
                    if (parsed < min) return min;
                    if (parsed > max) return max;
                    return parsed;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// bool.TryParse accepts only true or false in any letter case, so "1" or "yes" yields the
        /// default.
        /// </summary>
        public static bool GetBool(string key, bool defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            bool parsed;
            return !string.IsNullOrWhiteSpace(value) && bool.TryParse(value.Trim(), out parsed)
                ? parsed
                : defaultValue;
        }

        private static void SetValue(string key, string value)
        {
            // ConfigurationUserLevel.None opens the application's own exe config, not a per-user
            // file.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // A missing key is added and an existing one is overwritten; in both cases null is
            // stored as an empty string.
            if (configuration.AppSettings.Settings[key] == null)
                configuration.AppSettings.Settings.Add(key, value ?? string.Empty);
            else
                configuration.AppSettings.Settings[key].Value = value ?? string.Empty;

            // Modified mode saves only the changed settings; RefreshSection drops the cached
            // appSettings so the next ConfigurationManager read sees the new value, and
            // RefreshOnMono covers the runtime where that is not enough.
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            RefreshOnMono();
        }

        /// <summary>
        /// Mono 的 RefreshSection 不清除已缓存的配置：换用新的配置系统实例，下次读取时重新打开配置文件。
        /// .NET Framework 上不做任何事。
        /// </summary>
        internal static void RefreshOnMono()
        {
            // Looking up the Mono.Runtime type returns null on other runtimes, so the method ends
            // here.
            if (Type.GetType("Mono.Runtime") == null) return;
            // Both the private static field and the internal type are found by name through
            // reflection; if either lookup fails, nothing is replaced and the cached values stay.
            FieldInfo field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            Type type = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            // CreateInstance with nonPublic true allows the type's non-public constructor to be
            // used.
            if (field != null && type != null) field.SetValue(null, Activator.CreateInstance(type, true));
        }
    }
}
