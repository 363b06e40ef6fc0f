using System.Configuration;

namespace Com.Common
{
    /// <summary>
    /// 应用程序配置读取：取当前运行程序配置文件 appSettings 节中的值。
    /// </summary>
    public static class AppConfigHelper
    {
        /// <summary>
        /// 按键名读取 appSettings 的值；键不存在时返回 null。
        /// </summary>
        public static string GetValueByKey(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
