/*
 * Collects the string error codes that the client compares against. A code comes from the
 * envelope's errorCode or, when that is empty, is derived from the HTTP status by ImsHttp.
 * IsRetryable marks the three codes worth retrying, and ImsResult.Retryable exposes that test on
 * every result.
 */
namespace Com.Welrivex.Ims
{
    /// <summary>
    /// IMS 接口错误码常量。
    /// </summary>
    public static class ImsErrorCode
    {
        /// <summary>缺少必要参数或参数合法性错误</summary>
        public const string InvalidParameter = "INVALID_PARAMETER";
        /// <summary>未登录或授权认证失败</summary>
        public const string Unauthorized = "UNAUTHORIZED";
        /// <summary>当前账号无访问权限</summary>
        public const string Forbidden = "FORBIDDEN";
        /// <summary>快照不存在或已过期（410 Gone），须重新从第 1 页读取</summary>
        public const string SnapshotExpired = "SNAPSHOT_EXPIRED";
        /// <summary>系统内部异常，可稍后重试</summary>
        public const string InternalError = "INTERNAL_ERROR";
        /// <summary>生产明细记录不存在</summary>
        public const string DetailNotFound = "DETAILNOTFOUND";
        /// <summary>计划行已完成</summary>
        public const string AlreadyCompleted = "ALREADY_COMPLETED";
        /// <summary>排产明细已发生更新，须重新获取最新明细后再提交</summary>
        public const string VersionConflict = "VERSION_CONFLICT";
        /// <summary>编码在系统中不存在</summary>
        public const string InvalidItem = "INVALID_ITEM";
        /// <summary>completedQty 不是有效的正整数</summary>
        public const string InvalidQty = "INVALID_QTY";
        /// <summary>本次完成数量超出计划剩余可完成数量</summary>
        public const string ExceedsRemainingQty = "EXCEEDSREMAININGQTY";

        /// <summary>
        /// 判断错误码是否适合自动重试。
        /// </summary>
        public static bool IsRetryable(string errorCode)
        {
            // Comparison is exact and case-sensitive, and null or any other code returns false.
            // Unauthorized counts as retryable because a fresh token can resolve it.
            return errorCode == SnapshotExpired
                || errorCode == InternalError
                || errorCode == Unauthorized;
        }
    }
}
