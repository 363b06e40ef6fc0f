/*
 * Exposes the four IMS operations through one client: getting a token, reading one schedule page,
 * reading a whole schedule snapshot, and submitting completed quantities. The constructor
 * validates the options and creates one ImsHttp and one ImsTokenProvider that share them. Schedule
 * and completion calls go through SendWithToken, which takes the cached token, sends, and on HTTP
 * 401 forces one refresh and one retry. QueryAllSchedule reads every page of one snapshot via
 * ReadSnapshot and restarts when the snapshot expires. SubmitComplete sends items in batches of
 * 100 and merges the counts, and errors other than bad options come back as ImsResult failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Com.Welrivex.Ims.model;

namespace Com.Welrivex.Ims
{
    /// <summary>
    /// IMS 生产四层接口客户端，涵盖认证授权(1)、排产明细查询(2,3)、生产完成提交(4) 四层。
    /// </summary>
    public class ImsProductionClient : IDisposable
    {
        /// <summary>单次生产完成提交的最大明细条目数</summary>
        public const int MaxCompleteItemsPerRequest = 100;
        /// <summary>排产明细分页下限</summary>
        public const int MinSchedulePageSize = 1;
        /// <summary>排产明细分页上限</summary>
        public const int MaxSchedulePageSize = 1000;
        /// <summary>排产明细默认分页大小</summary>
        public const int DefaultSchedulePageSize = 500;
        /// <summary>读取快照过程中遇到快照失效时的最大重来次数</summary>
        private const int MaxSnapshotRestart = 2;

        private readonly ImsClientOptions _options;
        private readonly ImsHttp _http;
        /// <summary>
        /// The token provider holds the only mutable shared state, the cached token, so one client
        /// instance can be reused across calls.
        /// </summary>
        private readonly ImsTokenProvider _tokenProvider;
        private bool _disposed;

        public ImsProductionClient(ImsClientOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            // Invalid configuration is the one case that throws. Every other failure in this class
            // is returned as an ImsResult.
            string validateMessage = options.Validate();
            if (validateMessage != null)
            {
                throw new ArgumentException("IMS 配置无效：" + validateMessage, "options");
            }
            _options = options;
            _http = new ImsHttp(options);
            _tokenProvider = new ImsTokenProvider(_http, options);
        }

        /// <summary>
        /// 从应用程序配置文件构造客户端。
        /// </summary>
        public static ImsProductionClient FromAppConfig()
        {
            return new ImsProductionClient(ImsClientOptions.FromAppConfig());
        }

        /// <summary>当前生效配置</summary>
        public ImsClientOptions Options
        {
            get { return _options; }
        }

        #region 第一层：认证授权

        /// <summary>
        /// 获取授权码（getToken）。有缓存且未临近失效时直接返回缓存值。
        /// </summary>
        public ImsResult<string> GetToken()
        {
            return _tokenProvider.GetToken(false);
        }

        /// <summary>
        /// 强制重新获取授权码（例如收到 401 后必须立即换新）。
        /// </summary>
        public ImsResult<string> RefreshToken()
        {
            return _tokenProvider.GetToken(true);
        }

        #endregion

        #region 第二/三层：排产明细查询

        /// <summary>
        /// 查询单页排产明细（GET /scheduleDetails）。
        /// 首次请求不须携带快照 ID；后续页须携带首次返回的快照 ID。
        /// </summary>
        /// <param name="pageNo">页码，从 1 开始</param>
        /// <param name="snapshotId">快照 ID，第 1 页不传或传空</param>
        /// <param name="pageSize">每页条数，1 至 1000</param>
        /// <param name="startDate">开始日期，yyyy-MM-dd，仅对第 1 页有效</param>
        public ImsResult<SchedulePageResult> QuerySchedulePage(int pageNo, string snapshotId, int pageSize, string startDate = null)
        {
            if (pageNo < 1)
            {
                return ImsResult<SchedulePageResult>.Fail("页码必须从 1 开始", 0, ImsErrorCode.InvalidParameter);
            }
            // Only a null snapshotId is rejected for later pages. An empty string passes and is
            // sent as an empty parameter.
            if (snapshotId == null && pageNo > 1)
            {
                return ImsResult<SchedulePageResult>.Fail("首次请求只能读取第 1 页，后续页必须携带首次返回的快照 ID", 0, ImsErrorCode.InvalidParameter);
            }
            if (pageSize < MinSchedulePageSize || pageSize > MaxSchedulePageSize)
            {
                return ImsResult<SchedulePageResult>.Fail("每页条数必须在 " + MinSchedulePageSize + " 至 " + MaxSchedulePageSize + " 之间", 0, ImsErrorCode.InvalidParameter);
            }
            DateTime date;
            // startDate is checked only for format. It is sent only on page 1, so on later pages a
            // valid value is silently ignored.
            if (!string.IsNullOrEmpty(startDate) && !DateTime.TryParseExact(startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return ImsResult<SchedulePageResult>.Fail("startDate 必须为 yyyy-MM-dd 格式", 0, ImsErrorCode.InvalidParameter);
            }

            Dictionary<string, string> query = new Dictionary<string, string>();
            query["pageNo"] = pageNo.ToString();
            query["pageSize"] = pageSize.ToString();
            if (!string.IsNullOrEmpty(snapshotId))
            {
                query["snapshotId"] = snapshotId;
            }
            else
            {
                // The parameter is always present, empty on a first request, because ImsHttp drops
                // only null values.
                query["snapshotId"] = "";
            }
            if (pageNo == 1 && !string.IsNullOrEmpty(startDate))
            {
                query["startDate"] = startDate;
            }

            return AuthorizedGet<SchedulePageResult>(_options.ScheduleUrl, query);
        }

        /// <summary>
        /// 读取完整排产明细。自动从第 1 页起连续分页直到 hasNext=false。
        /// 遇到快照失效时会重新读取快照，保证同一批数据不会被页间更新切分成不同版本。
        /// </summary>
        /// <param name="pageSize">每页条数，默认 500</param>
        public ImsResult<ScheduleBatch> QueryAllSchedule(int pageSize)
        {
            if (pageSize < MinSchedulePageSize || pageSize > MaxSchedulePageSize)
            {
                return ImsResult<ScheduleBatch>.Fail("每页条数必须在 " + MinSchedulePageSize + " 至 " + MaxSchedulePageSize + " 之间", 0, ImsErrorCode.InvalidParameter);
            }

            ImsResult<ScheduleBatch> last = null;
            // MaxSnapshotRestart of 2 allows up to three full reads: the first one plus two
            // restarts after SNAPSHOT_EXPIRED.
            for (int attempt = 0; attempt <= MaxSnapshotRestart; attempt++)
            {
                ImsResult<ScheduleBatch> batch = ReadSnapshot(pageSize);
                if (batch.Success)
                {
                    return batch;
                }
                // Only an expired snapshot triggers a restart. Any other failure, including a
                // retryable INTERNAL_ERROR, is returned at once.
                if (batch.ErrorCode != ImsErrorCode.SnapshotExpired)
                {
                    return batch;
                }
                last = batch;
            }
            // After three expired snapshots in a row, the last failure is returned so that its
            // message and status reach the caller.
            return last ?? ImsResult<ScheduleBatch>.Fail("排产明细同步失败", 0, null);
        }

        /// <summary>
        /// 读取完整排产明细（每页 500 条，默认）。
        /// </summary>
        public ImsResult<ScheduleBatch> QueryAllSchedule()
        {
            return QueryAllSchedule(DefaultSchedulePageSize);
        }

        /// <summary>
        /// 按一个快照完整读取排产明细。
        /// 任一页返回 SNAPSHOT_EXPIRED 时整体重来，避免跨快照读取导致明细错乱。
        /// </summary>
        private ImsResult<ScheduleBatch> ReadSnapshot(int pageSize)
        {
            List<ScheduleRecord> all = new List<ScheduleRecord>();
            string snapshotId = null;
            SchedulePageResult first = null;
            int pageNo = 1;
            int pageCount = 0;
            // 安全上限，防止服务端异常数据导致无限分页
            const int maxPages = 10000;
            ImsResult<SchedulePageResult> page = null;

            // The first page is requested with a null snapshotId. The ID that page returns is then
            // sent with every later page, so all pages come from the same snapshot.
            do
            {
                page = QuerySchedulePage(pageNo, snapshotId, pageSize, null);
                if (!page.Success)
                {
                    // Any page failure, including SNAPSHOT_EXPIRED, discards the records gathered
                    // so far. The error code is passed through so QueryAllSchedule can decide
                    // whether to restart.
                    return ImsResult<ScheduleBatch>.Fail("读取第 " + pageNo + " 页失败：" + page.Message, page.HttpStatusCode, page.ErrorCode);
                }
                if (page.Data == null)
                {
                    return ImsResult<ScheduleBatch>.Fail("第 " + pageNo + " 页响应缺少 result 数据对象", page.HttpStatusCode, null);
                }

                SchedulePageResult data = page.Data;
                pageCount++;
                // Snapshot metadata and the declared total are taken from page 1 only.
                if (first == null)
                {
                    first = data;
                    snapshotId = data.SnapshotId;
                }
                all.AddRange(data.RecordsOrEmpty);

                if (!data.HasNext)
                {
                    break;
                }
                int? nextPageNo = data.NextPageNo;
                // The server-supplied next page must move forward. A missing or non-increasing
                // value would otherwise keep requesting the same page.
                if (!nextPageNo.HasValue || nextPageNo.Value <= pageNo)
                {
                    return ImsResult<ScheduleBatch>.Fail("第 " + pageNo + " 页 hasNext 为 true 但下一页页码无效，分页中止", page.HttpStatusCode, null);
                }
                // Pages are followed by nextPageNo rather than by counting up, so gaps are
                // accepted as long as the number grows.
                pageNo = nextPageNo.Value;
            }
            while (pageNo <= maxPages);

            // Reached only when nextPageNo passes the limit, because a break leaves pageNo at or
            // below it.
            if (pageNo > maxPages)
            {
                return ImsResult<ScheduleBatch>.Fail("分页页数超出安全上限 " + maxPages + "，分页中止", page.HttpStatusCode, null);
            }

            // A declared total of 0 or less skips this check. For example, total 1200 with
            // pageSize 500 must end after pages 1, 2 and 3 with 500, 500 and 200 records. Reading
            // only 1100 records would fail here.
            if (first.Total > 0 && all.Count != first.Total)
            {
                return ImsResult<ScheduleBatch>.Fail("分页数据不完整：读取到 " + all.Count + " 条，快照声明 " + first.Total + " 条", 200, null);
            }

            return ImsResult<ScheduleBatch>.Ok(
                new ScheduleBatch
                {
                    SnapshotId = first.SnapshotId,
                    SnapshotTime = first.SnapshotTime,
                    ExpiresAt = first.ExpiresAt,
                    BeginDate = first.BeginDate,
                    EndDate = first.EndDate,
                    Total = first.Total,
                    PageCount = pageCount,
                    Records = all,
                },
                "读取完成，共 " + all.Count + " 条明细，分 " + pageCount + " 页");
        }

        #endregion

        #region 第四层：生产完成提交

        /// <summary>
        /// 提交生产完成明细（POST /completeDetails）。
        /// 应先调用 QuerySchedulePage 或 QueryAllSchedule 取得最新明细，确保每条提交的 detailVersion 仍然有效。
        /// 超过 100 条时自动分批提交并合并结果；某批失败时返回失败，Data 中为此前各批已提交的结果。
        /// </summary>
        /// <param name="items">完成明细</param>
        public ImsResult<CompleteResult> SubmitComplete(List<CompleteItem> items)
        {
            if (items == null || items.Count == 0)
            {
                return ImsResult<CompleteResult>.Fail("完成明细 items 不能为空", 0, ImsErrorCode.InvalidParameter);
            }

            CompleteResult merged = new CompleteResult { Items = new List<CompleteItemResult>() };
            // For example, 250 items are sent as three requests at offsets 0, 100 and 200,
            // carrying 100, 100 and 50 items.
            for (int offset = 0; offset < items.Count; offset += MaxCompleteItemsPerRequest)
            {
                int length = Math.Min(MaxCompleteItemsPerRequest, items.Count - offset);
                List<CompleteItem> batch = items.GetRange(offset, length);

                ImsResult<CompleteResult> part = SubmitCompleteBatch(batch);
                // Batches go out in order, and the loop stops at the first failed batch, so later
                // batches are not sent. Data then holds only the totals and item results of the
                // batches that succeeded.
                if (!part.Success)
                {
                    ImsResult<CompleteResult> failed = ImsResult<CompleteResult>.Fail(part.Message, part.HttpStatusCode, part.ErrorCode);
                    failed.Data = merged;
                    return failed;
                }
                // Per-item failures inside a successful batch do not stop the loop. They are added
                // into FailedCount.
                merged.SuccessCount += part.Data.SuccessCount;
                merged.FailedCount += part.Data.FailedCount;
                merged.Items.AddRange(part.Data.ItemsOrEmpty);
            }

            string message = merged.FailedCount == 0
                ? "全部提交成功，共 " + merged.SuccessCount + " 条"
                : "提交完成，成功 " + merged.SuccessCount + " 条，失败 " + merged.FailedCount + " 条";
            ImsResult<CompleteResult> result = ImsResult<CompleteResult>.Ok(merged, message);
            // Set to 200 by hand because Ok leaves it at 0, and no single response stands for all
            // the batches.
            result.HttpStatusCode = 200;
            return result;
        }

        /// <summary>
        /// 提交单条生产完成明细。
        /// </summary>
        public ImsResult<CompleteResult> SubmitComplete(CompleteItem item)
        {
            if (item == null)
            {
                return ImsResult<CompleteResult>.Fail("完成明细不能为空", 0, ImsErrorCode.InvalidParameter);
            }
            return SubmitComplete(new List<CompleteItem> { item });
        }

        private ImsResult<CompleteResult> SubmitCompleteBatch(List<CompleteItem> items)
        {
            CompleteRequest body = new CompleteRequest(items);
            return AuthorizedPost<CompleteResult>(_options.CompleteUrl, body);
        }

        #endregion

        #region 统一授权调用：带授权码的接口在 401 时自动换新授权码重试一次

        private ImsResult<T> AuthorizedGet<T>(string url, IDictionary<string, string> query)
        {
            return SendWithToken<T>(delegate(string token) { return _http.GetWithToken<T>(url, token, query); });
        }

        private ImsResult<T> AuthorizedPost<T>(string url, object body)
        {
            return SendWithToken<T>(delegate(string token) { return _http.PostWithToken<T>(url, token, body); });
        }

        /// <summary>
        /// 携带授权码发送请求；服务端返回 401 时强制刷新授权码并重试一次。
        /// </summary>
        private ImsResult<T> SendWithToken<T>(Func<string, ImsResult<T>> send)
        {
            // Uses the cached token unless it is within TokenRefreshAheadSeconds of expiry; in
            // that case a new one is requested.
            ImsResult<string> tokenResult = _tokenProvider.GetToken();
            if (!tokenResult.Success)
            {
                return ImsResult<T>.Fail("获取授权码失败：" + tokenResult.Message, tokenResult.HttpStatusCode, tokenResult.ErrorCode);
            }

            ImsResult<T> result = send(tokenResult.Data);
            // Only HTTP 401 triggers a retry. A 403, or an UNAUTHORIZED errorCode arriving with
            // another status, is returned as is.
            if (result.HttpStatusCode != 401)
            {
                return result;
            }

            // 授权码可能失效，强制刷新后重试一次
            ImsResult<string> refreshed = _tokenProvider.GetToken(true);
            if (!refreshed.Success)
            {
                // If the refresh fails, the original 401 result is returned instead of the refresh
                // error.
                return result;
            }
            // The retry happens only once, so a second 401 is returned to the caller. For a POST
            // this sends the same body twice.
            return send(refreshed.Data);
        }

        #endregion

        /// <summary>
        /// 释放资源。客户端不持有长连接，这里只清理授权码缓存。
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Only the token cache is cleared. Later calls are not blocked; they simply request a
            // new token.
            _tokenProvider.Invalidate();
        }
    }
}
