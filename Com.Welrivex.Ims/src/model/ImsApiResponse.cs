/*
 * Mirrors the JSON wrapper every IMS endpoint returns, with the payload typed by T. ImsHttp.Send
 * deserializes into it and decides success from the success flag together with the HTTP status,
 * taking errorCode when present. Unwrap then moves Result into ImsResult.Data.
 */
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.model
{
    /// <summary>
    /// IMS 接口统一响应信封。
    /// 认证授权接口的 result 为授权码信息；排产明细的 result 为 SchedulePageResult；生产完成的 result 为 CompleteResult。
    /// </summary>
    public class ImsApiResponse<T>
    {
        /// <summary>请求是否成功</summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>描述信息</summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>状态码</summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>业务数据</summary>
        [JsonProperty("result")]
        public T Result { get; set; }

        [JsonIgnore]
        public bool HasResult
        {
            // For a value-type T this is always true, since Result cannot be null.
            get { return Result != null; }
        }

        /// <summary>时间戳，毫秒</summary>
        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }

        /// <summary>错误码（业务失败时返回）</summary>
        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }
    }
}
