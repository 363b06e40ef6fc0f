/*
 * Provides the database helper for the connection the run mode selects, plus helpers that turn
 * strings and the current time into inline SQL text for ImsTaskRepo.
 */
using System;
using System.Data.Common;
using Com.Common;

namespace Com.Welrivex.Ims.MainForm
{
    internal static class SqlDb
    {
        /// <summary>开发模式走 Dev 连接，生产模式走 Prod 连接。</summary>
        public static SqlMdHelper Create()
        {
            return SqlMdHelper.Create(AppSettings.ConnectionName);
        }

        /// <summary>
        /// 反斜杠与单引号双转义，供内联字符串值使用。
        /// </summary>
        public static string Esc(string value)
        {
            // For example, it's becomes it''s and each backslash is doubled; null and empty both
            // give empty text, so Quoted(null) yields ''.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        public static string Quoted(string value)
        {
            return "'" + Esc(value) + "'";
        }

        /// <summary>
        /// This is local time in the current culture's default format, and DeleteSubmittedBefore
        /// later parses its date part.
        /// </summary>
        public static string Now => DateTime.Now.ToString();
    }
}
