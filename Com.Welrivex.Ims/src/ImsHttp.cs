/*
 * Sends one HTTP request to an IMS endpoint and turns the outcome into an ImsResult instead of
 * throwing. The four public methods differ only in verb and in whether the X-Access-Token header
 * is sent. Each calls Send, which parses the JSON envelope, and then Unwrap, which lifts the
 * envelope's result into Data. Failures are reported through Success=false, Message,
 * HttpStatusCode (0 when no response arrived) and ErrorCode. ErrorCode comes from the envelope or,
 * failing that, from the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Com.Welrivex.Ims.model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Com.Welrivex.Ims
{
    /// <summary>
    /// IMS HTTP 请求封装。统一处理请求、超时、异常和响应反序列化，请求体内容类型为 application/json。
    /// </summary>
    public class ImsHttp
    {
        /// <summary>服务器端认证码请求头</summary>
        public const string AccessTokenHeader = "X-Access-Token";

        /// <summary>
        /// Shared with ImsTokenProvider and the production client. Only RequestTimeoutMs is read
        /// here.
        /// </summary>
        private readonly ImsClientOptions _options;

        public ImsHttp(ImsClientOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            _options = options;
        }

        /// <summary>
        /// GET 请求（无需授权码）。
        /// </summary>
        public ImsResult<T> Get<T>(string url, IDictionary<string, string> query)
        {
            return Unwrap<T>(Send<T>(url, Method.GET, null, null, query));
        }

        /// <summary>
        /// 携带授权码的 GET 请求。
        /// </summary>
        public ImsResult<T> GetWithToken<T>(string url, string token, IDictionary<string, string> query)
        {
            return Unwrap<T>(Send<T>(url, Method.GET, null, token, query));
        }

        /// <summary>
        /// POST 请求（无需授权码）。
        /// </summary>
        public ImsResult<T> Post<T>(string url, object body)
        {
            return Unwrap<T>(Send<T>(url, Method.POST, body, null, null));
        }

        /// <summary>
        /// 携带授权码的 POST 请求。
        /// </summary>
        public ImsResult<T> PostWithToken<T>(string url, string token, object body)
        {
            return Unwrap<T>(Send<T>(url, Method.POST, body, token, null));
        }

        /// <summary>
        /// 把信封响应展开为业务结果，保留 HTTP 层错误码。
        /// </summary>
        private static ImsResult<T> Unwrap<T>(ImsResult<ImsApiResponse<T>> envelope)
        {
            // Data is taken from the envelope even when Success is false. Send stores any parsed
            // envelope before judging it, so a failed call can still carry a server-supplied
            // result.
            ImsResult<T> result = new ImsResult<T>
            {
                Success = envelope.Success,
                Message = envelope.Message,
                HttpStatusCode = envelope.HttpStatusCode,
                ErrorCode = envelope.ErrorCode,
                RawContent = envelope.RawContent,
                Exception = envelope.Exception,
                Data = envelope.Data == null ? default(T) : envelope.Data.Result,
            };
            return result;
        }

        /// <summary>
        /// 执行底层 HTTP 请求并解析统一响应信封。
        /// 业务层面的失败（success=false）由调用方判定，这里只区分传输层异常与信封内容。
        /// </summary>
        private ImsResult<ImsApiResponse<T>> Send<T>(string url, Method method, object body, string token, IDictionary<string, string> query)
        {
            ImsResult<ImsApiResponse<T>> result = new ImsResult<ImsApiResponse<T>>();
            try
            {
                Uri endpoint;
                // Relative or malformed addresses fail here with HttpStatusCode 0, and no request
                // is sent.
                if (!Uri.TryCreate(url, UriKind.Absolute, out endpoint))
                {
                    result.Message = "接口地址无效：" + url;
                    return result;
                }

                // The client is built per call from scheme, host and port, and the path comes from
                // AbsolutePath. Any query string embedded in url is therefore not sent, so
                // parameters must come through the query dictionary.
                RestClient client = new RestClient(endpoint.GetLeftPart(UriPartial.Authority));
                // RestSharp's timeout is in milliseconds, the same unit as RequestTimeoutMs.
                client.Timeout = _options.RequestTimeoutMs;

                RestRequest request = new RestRequest(endpoint.AbsolutePath, method);
                request.AddHeader("Accept", "application/json");
                if (!string.IsNullOrEmpty(token))
                {
                    request.AddHeader(AccessTokenHeader, token);
                }
                if (query != null)
                {
                    foreach (KeyValuePair<string, string> pair in query)
                    {
                        // Null values and empty keys are skipped, but an empty-string value is
                        // still sent. QuerySchedulePage relies on this for snapshotId on the first
                        // page.
                        if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null)
                        {
                            request.AddQueryParameter(pair.Key, pair.Value);
                        }
                    }
                }
                if (body != null)
                {
                    // Serialized with JsonSettings, so null properties such as an unset remark or
                    // completedTime are left out of the body.
                    string json = JsonConvert.SerializeObject(body, JsonSettings);
                    request.AddParameter("application/json;charset=UTF-8", json, ParameterType.RequestBody);
                }

                IRestResponse response = client.Execute(request);
                // Recorded before any check so that failed calls still report the status. It is 0
                // when the server never answered.
                result.HttpStatusCode = (int)response.StatusCode;
                result.RawContent = response.Content;

                // Timeouts, aborts and connection errors stop here, before the body is parsed.
                // ErrorCode stays null, so these results are not Retryable.
                if (response.ResponseStatus != ResponseStatus.Completed)
                {
                    result.Message = DescribeTransportError(response);
                    return result;
                }
                if (string.IsNullOrEmpty(response.Content))
                {
                    result.Message = "响应内容为空";
                    return result;
                }

                ImsApiResponse<T> envelope;
                try
                {
                    envelope = JsonConvert.DeserializeObject<ImsApiResponse<T>>(response.Content, JsonSettings);
                }
                catch (JsonException ex)
                {
                    result.Message = "响应解析失败：" + ex.Message;
                    return result;
                }
                if (envelope == null)
                {
                    result.Message = "响应解析结果为空";
                    return result;
                }

                result.Data = envelope;
                // Both conditions must hold. A 2xx status with success=false, or a 4xx/5xx status
                // with success=true, is reported as failure.
                if (response.IsSuccessful && envelope.Success)
                {
                    result.Success = true;
                    result.Message = envelope.Message;
                }
                else
                {
                    result.Message = string.IsNullOrEmpty(envelope.Message) ? "接口返回失败" : envelope.Message;
                    // The envelope's own errorCode wins; otherwise the HTTP status is mapped. For
                    // example, a 410 with no errorCode becomes SNAPSHOT_EXPIRED, which
                    // QueryAllSchedule restarts on.
                    result.ErrorCode = string.IsNullOrEmpty(envelope.ErrorCode)
                        ? MapHttpErrorCode(result.HttpStatusCode)
                        : envelope.ErrorCode;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from serializing the body, becomes a failed result
                // that carries the exception. Callers of the public methods never see it thrown.
                result.Success = false;
                result.Message = "请求异常：" + ex.Message;
                result.Exception = ex;
                return result;
            }
        }

        private static string DescribeTransportError(IRestResponse response)
        {
            switch (response.ResponseStatus)
            {
                case ResponseStatus.TimedOut:
                    return "请求超时";
                case ResponseStatus.Aborted:
                    return "请求被中止";
                case ResponseStatus.Error:
                    return "请求异常" + (response.ErrorException == null ? string.Empty : "：" + response.ErrorException.Message);
                default:
                    return "请求未完成：" + response.ResponseStatus.ToString();
            }
        }

        /// <summary>
        /// 业务接口的 HTTP 错误码。410 Gone 对应「快照不存在或已过期」。
        /// </summary>
        private static string MapHttpErrorCode(int httpStatusCode)
        {
            // Statuses not listed here, such as 404 or 502, map to null and so are not Retryable.
            switch (httpStatusCode)
            {
                case 400:
                    return ImsErrorCode.InvalidParameter;
                case 401:
                    return ImsErrorCode.Unauthorized;
                case 403:
                    return ImsErrorCode.Forbidden;
                case 410:
                    return ImsErrorCode.SnapshotExpired;
                case 500:
                    return ImsErrorCode.InternalError;
                default:
                    return null;
            }
        }

        /// <summary>
        /// DateParseHandling.None keeps date-like strings, such as snapshot and plan dates, as raw
        /// strings instead of converting them to DateTime.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
        };
    }
}
