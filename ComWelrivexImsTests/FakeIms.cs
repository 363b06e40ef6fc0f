using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Com.Welrivex.Ims;
using Com.Welrivex.Ims.model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ComWelrivexImsTests
{
    /// <summary>
    /// 测试用 IMS 开放平台：在 127.0.0.1 上按接口约定应答，可注入 401、410 与错误的 total。
    /// </summary>
    internal sealed class FakeIms : IDisposable
    {
        public const string Root = "http://127.0.0.1:18190/";
        public const string AppId = "test-app";
        public const string AppSecret = "test-secret";

        public readonly List<ScheduleRecord> Records = new List<ScheduleRecord>();
        public readonly List<int> CompleteBatchSizes = new List<int>();
        public int TokensIssued;
        public int SnapshotsTaken;
        public int ScheduleRequests;
        /// <summary>接下来这么多次带快照 ID 的分页请求回 410。</summary>
        public int ExpireSnapshots;
        /// <summary>接下来这么多次带授权码的请求回 401。</summary>
        public int RejectTokens;
        /// <summary>加到声明的 total 上。</summary>
        public int TotalOffset;
        /// <summary>第几次完成提交（从 1 数起）回 500，0 为不注入。</summary>
        public int FailCompleteBatch;

        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, List<ScheduleRecord>> _snapshots = new Dictionary<string, List<ScheduleRecord>>();

        public FakeIms()
        {
            _listener.Prefixes.Add(Root);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static ScheduleRecord Line(string orderId, string lineId, int remainingQty, bool complete = true)
        {
            return new ScheduleRecord
            {
                ProductionOrderId = orderId, PlanLineId = lineId, DetailVersion = "v1", ScheduleDate = "2026-12-15",
                CustomerName = "测试客户", ItemName = "岩棉夹芯板", RemainingQty = remainingQty,
                Thickness = complete ? 50 : (double?)null, Width1 = 1000, Length = 6000,
                SteelCoilA = "0.5彩板", SteelCoilB = complete ? "0.5彩板" : null, HasMaleGroove = true,
                BottomGlassMagnesium = "无", TopGlassMagnesium = "无", NoGlassMagnesium = true,
            };
        }

        public static ImsClientOptions Options()
        {
            return new ImsClientOptions
            {
                TokenUrl = Root + "ims-boot/sys/oauth/token",
                AppId = AppId,
                AppSecret = AppSecret,
                ScheduleUrl = Root + "ims-boot/mrp/imsMrpProductionOrder/scheduleDetails",
                CompleteUrl = Root + "ims-boot/mrp/imsMrpProductionOrder/completeDetails",
            };
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int status = 200;
                string errorCode = null;
                object result;
                lock (this)
                {
                    result = Handle(context.Request, ref status, ref errorCode);
                }
                string json = JsonConvert.SerializeObject(new
                {
                    success = status == 200, message = status == 200 ? "操作成功" : "失败 " + status,
                    code = status, result, timestamp = 0, errorCode
                });
                byte[] data = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json;charset=UTF-8";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private object Handle(HttpListenerRequest request, ref int status, ref string errorCode)
        {
            string path = request.Url.AbsolutePath;
            JObject body = request.HasEntityBody
                ? JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd())
                : new JObject();
            if (path.EndsWith("/token"))
            {
                if ((string)body["appId"] != AppId || (string)body["appSecret"] != AppSecret)
                {
                    status = 401;
                    return null;
                }
                string token = "t" + (++TokensIssued);
                _tokens.Add(token);
                return new { token, expires_in = 7200 };
            }
            if (!_tokens.Contains(request.Headers["X-Access-Token"] ?? string.Empty) || RejectTokens-- > 0)
            {
                status = 401;
                return null;
            }
            if (path.EndsWith("/scheduleDetails"))
            {
                ScheduleRequests++;
                int pageNo = int.Parse(request.QueryString["pageNo"]);
                int pageSize = int.Parse(request.QueryString["pageSize"]);
                string snapshotId = request.QueryString["snapshotId"];
                if (string.IsNullOrEmpty(snapshotId))
                {
                    snapshotId = "s" + (++SnapshotsTaken);
                    _snapshots[snapshotId] = JsonConvert.DeserializeObject<List<ScheduleRecord>>(JsonConvert.SerializeObject(Records));
                }
                else if (ExpireSnapshots-- > 0)
                {
                    status = 410;
                    return null;
                }
                List<ScheduleRecord> records = _snapshots[snapshotId];
                int pages = (records.Count + pageSize - 1) / pageSize;
                return new SchedulePageResult
                {
                    SnapshotId = snapshotId, Total = records.Count + TotalOffset, PageNo = pageNo, PageSize = pageSize,
                    Pages = pages, HasNext = pageNo < pages, NextPageNo = pageNo < pages ? pageNo + 1 : (int?)null,
                    Records = records.Skip((pageNo - 1) * pageSize).Take(pageSize).ToList(),
                };
            }
            List<CompleteItem> items = body["items"].ToObject<List<CompleteItem>>();
            CompleteBatchSizes.Add(items.Count);
            if (CompleteBatchSizes.Count == FailCompleteBatch)
            {
                status = 500;
                return null;
            }
            CompleteResult complete = new CompleteResult { Items = new List<CompleteItemResult>() };
            foreach (CompleteItem item in items)
            {
                ScheduleRecord record = Records.FirstOrDefault(r => r.ProductionOrderId == item.ProductionOrderId && r.PlanLineId == item.PlanLineId);
                string code = record == null ? ImsErrorCode.DetailNotFound
                    : item.CompletedQty > record.RemainingQty ? ImsErrorCode.ExceedsRemainingQty : null;
                if (code == null)
                {
                    record.RemainingQty -= item.CompletedQty;
                }
                complete.Items.Add(new CompleteItemResult
                {
                    ProductionOrderId = item.ProductionOrderId, PlanLineId = item.PlanLineId,
                    SuccessQty = code == null ? item.CompletedQty : 0, ErrorCode = code, Message = code == null ? "提交成功" : "提交失败",
                });
            }
            complete.SuccessCount = complete.Items.Count(i => i.IsSuccess);
            complete.FailedCount = complete.Items.Count - complete.SuccessCount;
            return complete;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
