/*
 * Holds a complete schedule snapshot assembled by ReadSnapshot: metadata copied from page 1, plus
 * the records of every page in reading order. Dates and times stay as the server's strings.
 */
using System.Collections.Generic;

namespace Com.Welrivex.Ims.model
{
    /// <summary>
    /// 完整排产明细读取结果：一个快照下的全部分页记录汇总。
    /// 由客户端自动分页直到 hasNext=false 后合并，调用者拿到的即为完整且一致的排产明细。
    /// </summary>
    public class ScheduleBatch
    {
        /// <summary>本批次所属快照 ID</summary>
        public string SnapshotId { get; set; }

        /// <summary>快照生成时间</summary>
        public string SnapshotTime { get; set; }

        /// <summary>快照过期时间</summary>
        public string ExpiresAt { get; set; }

        /// <summary>计划开始日期</summary>
        public string BeginDate { get; set; }

        /// <summary>计划结束日期</summary>
        public string EndDate { get; set; }

        /// <summary>接口声明的总记录数</summary>
        public int Total { get; set; }

        /// <summary>实际读取的页数</summary>
        public int PageCount { get; set; }

        /// <summary>全部排产记录（已合并所有分页）</summary>
        public List<ScheduleRecord> Records { get; set; }

        public ScheduleBatch()
        {
            // Starts with an empty list, so a newly constructed batch never exposes null Records.
            Records = new List<ScheduleRecord>();
        }

        public List<ScheduleRecord> RecordsOrEmpty
        {
            // Returns a fresh empty list when Records has been set to null, so additions made
            // through it are lost.
            get { return Records == null ? new List<ScheduleRecord>() : Records; }
        }
    }
}
