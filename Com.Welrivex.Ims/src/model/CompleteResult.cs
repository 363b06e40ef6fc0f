/*
 * Holds the counts and per-line results of one completion request. SubmitComplete also uses it for
 * the running totals it merges across batches.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.model
{
    /// <summary>
    /// 生产完成提交的批量处理结果（回传 result 部分）。
    /// items 为逐条明细结果。
    /// </summary>
    public class CompleteResult
    {
        /// <summary>提交成功的条数</summary>
        [JsonProperty("successCount")]
        public int SuccessCount { get; set; }

        /// <summary>提交失败的条数</summary>
        [JsonProperty("failedCount")]
        public int FailedCount { get; set; }

        /// <summary>
        /// 逐条处理结果。
        /// </summary>
        [JsonProperty("items")]
        public List<CompleteItemResult> Items { get; set; }

        [JsonIgnore]
        public bool AllSucceeded
        {
            // Based only on FailedCount; Items is not checked.
            get { return FailedCount == 0; }
        }

        [JsonIgnore]
        public List<CompleteItemResult> ItemsOrEmpty
        {
            // A new empty list is returned each time Items is null, so adding to it does not
            // change this object.
            get { return Items == null ? new List<CompleteItemResult>() : Items; }
        }
    }
}
