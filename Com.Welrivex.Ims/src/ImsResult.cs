/*
 * Carries the outcome of every IMS call without exceptions. It holds a success flag, the message,
 * the HTTP status, the IMS error code, the raw response text and any caught exception. The generic
 * subclass adds typed Data, and its Ok, Fail and FromException hide the base factories so results
 * keep their Data type. HttpStatusCode 0 marks results produced locally, such as parameter checks,
 * instead of by a server response.
 */
using System;

namespace Com.Welrivex.Ims
{
    /// <summary>
    /// IMS 操作结果基类，保留传输层与业务层的错误码便于调用方判断重试策略。
    /// </summary>
    public class ImsResult
    {
        /// <summary>是否成功</summary>
        public bool Success { get; set; }

        /// <summary>描述信息（接口返回的 message）</summary>
        public string Message { get; set; }

        /// <summary>HTTP 状态码，0 表示未发出请求或未取得响应</summary>
        public int HttpStatusCode { get; set; }

        /// <summary>IMS 业务错误码（接口返回的 errorCode）</summary>
        public string ErrorCode { get; set; }

        /// <summary>原始响应内容，便于问题排查</summary>
        public string RawContent { get; set; }

        /// <summary>传输层异常，若有</summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// 判断本次失败是否建议稍后重试（快照失效、内部异常、授权码失效）。
        /// </summary>
        public bool Retryable
        {
            // True only for SNAPSHOT_EXPIRED, INTERNAL_ERROR and UNAUTHORIZED. Null and any other
            // code give false.
            get { return ImsErrorCode.IsRetryable(ErrorCode); }
        }

        public static ImsResult Ok(string message)
        {
            return new ImsResult { Success = true, Message = message };
        }

        public static ImsResult Fail(string message, int httpStatusCode, string errorCode)
        {
            return new ImsResult
            {
                Success = false,
                Message = message,
                HttpStatusCode = httpStatusCode,
                ErrorCode = errorCode,
            };
        }

        public static ImsResult FromException(Exception ex)
        {
            return new ImsResult
            {
                Success = false,
                Message = "请求异常：" + ex.Message,
                Exception = ex,
            };
        }

        public override string ToString()
        {
            // The layout is the outcome word, then " [HTTP 410]", then " SNAPSHOT_EXPIRED" only
            // when a code is set, then a space and the message.
            return (Success ? "成功" : "失败")
                + " [HTTP " + HttpStatusCode + "]"
                + (string.IsNullOrEmpty(ErrorCode) ? string.Empty : " " + ErrorCode)
                + " " + Message;
        }
    }

    /// <summary>
    /// 带业务数据的操作结果。
    /// </summary>
    public class ImsResult<T> : ImsResult
    {
        /// <summary>业务数据（接口返回的 result）</summary>
        public T Data { get; set; }

        public static ImsResult<T> Ok(T data, string message)
        {
            return new ImsResult<T> { Success = true, Data = data, Message = message };
        }

        /// <summary>
        /// new hides the base factory, so ImsResult&lt;T&gt;.Fail returns the generic type.
        /// HttpStatusCode and ErrorCode are kept, and Data stays at its default.
        /// </summary>
        public new static ImsResult<T> Fail(string message, int httpStatusCode, string errorCode)
        {
            return new ImsResult<T>
            {
                Success = false,
                Message = message,
                HttpStatusCode = httpStatusCode,
                ErrorCode = errorCode,
            };
        }

        /// <summary>
        /// ex must not be null, because its Message is read. HttpStatusCode stays 0 and ErrorCode
        /// stays null, so Retryable is false.
        /// </summary>
        public new static ImsResult<T> FromException(Exception ex)
        {
            return new ImsResult<T>
            {
                Success = false,
                Message = "请求异常：" + ex.Message,
                Exception = ex,
            };
        }
    }
}
