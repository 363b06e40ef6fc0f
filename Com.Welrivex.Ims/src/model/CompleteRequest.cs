/*
 * Wraps the completion lines in the items object the endpoint expects. The 100-line limit is not
 * enforced here; SubmitComplete splits larger lists before building each request.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.model
{
    /// <summary>
    /// 生产完成提交请求体（POST /completeDetails）。
    /// 单次最多 100 条，提交明细须来自排产明细接口返回的最新字段。
    /// </summary>
    public class CompleteRequest
    {
        /// <summary>完成明细，最多 100 条</summary>
        [JsonProperty("items")]
        public List<CompleteItem> Items { get; set; }

        public CompleteRequest()
        {
            Items = new List<CompleteItem>();
        }

        public CompleteRequest(List<CompleteItem> items)
        {
            // The given list is stored, not copied, and null becomes an empty list.
            Items = items == null ? new List<CompleteItem>() : items;
        }
    }
}
