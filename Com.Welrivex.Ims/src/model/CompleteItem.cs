/*
 * Defines the JSON shapes exchanged with the completion endpoint. CompleteItem is one line sent in
 * the request, and CompleteItemResult is the server's per-line answer. FromSchedule copies the
 * order, plan line and version identifiers from a schedule record, so a submission matches what
 * was read. It also stamps the current local time as the completion time.
 */
using System;
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.model
{
    /// <summary>
    /// 生产完成请求的单条明细。
    /// </summary>
    public class CompleteItem
    {
        /// <summary>
        /// 生产单号（必填），取自排产明细记录。
        /// </summary>
        [JsonProperty("productionOrderId")]
        public string ProductionOrderId { get; set; }

        /// <summary>
        /// 计划行标识（必填），取自排产明细记录。
        /// </summary>
        [JsonProperty("planLineId")]
        public string PlanLineId { get; set; }

        /// <summary>
        /// 明细版本 detailVersion（必填）。来自排产明细查询的 detailVersion 字段。
        /// </summary>
        [JsonProperty("detailVersion")]
        public string DetailVersion { get; set; }

        /// <summary>
        /// 完成数量（必填，大于 0）。
        /// </summary>
        [JsonProperty("completedQty")]
        public int CompletedQty { get; set; }

        /// <summary>
        /// 实际完成时间（选填，格式 yyyy-MM-dd HH:mm:ss）。
        /// </summary>
        [JsonProperty("completedTime")]
        public string CompletedTime { get; set; }

        /// <summary>备注，选填</summary>
        [JsonProperty("remark")]
        public string Remark { get; set; }

        public CompleteItem()
        {
        }

        /// <summary>
        /// 由排产明细记录快速构造提交条目。
        /// </summary>
        public static CompleteItem FromSchedule(ScheduleRecord record, int completedQty, string remark)
        {
            // record must not be null. The time comes from DateTime.Now, the machine's local time,
            // in the yyyy-MM-dd HH:mm:ss form the item expects. completedQty is passed through
            // without checking that it is positive.
            return new CompleteItem
            {
                ProductionOrderId = record.ProductionOrderId,
                PlanLineId = record.PlanLineId,
                DetailVersion = record.DetailVersion,
                CompletedQty = completedQty,
                CompletedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Remark = remark,
            };
        }
    }

    /// <summary>
    /// 生产完成回传结果单条（items 数组元素）。
    /// </summary>
    public class CompleteItemResult
    {
        [JsonProperty("productionOrderId")]
        public string ProductionOrderId { get; set; }

        [JsonProperty("planLineId")]
        public string PlanLineId { get; set; }

        /// <summary>提交成功的数量</summary>
        [JsonProperty("successQty")]
        public int SuccessQty { get; set; }

        /// <summary>提交失败的数量</summary>
        [JsonProperty("failedQty")]
        public int? FailedQty { get; set; }

        /// <summary>错误码，失败时返回</summary>
        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        /// <summary>处理结果文本</summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// 是否提交成功（本条结果无错误码即为成功）。
        /// </summary>
        [JsonIgnore]
        public bool IsSuccess
        {
            // Success is judged only by the absence of an errorCode; SuccessQty and FailedQty are
            // not consulted. A line with no code and FailedQty above 0 still counts as successful.
            get { return string.IsNullOrEmpty(ErrorCode); }
        }
    }
}
