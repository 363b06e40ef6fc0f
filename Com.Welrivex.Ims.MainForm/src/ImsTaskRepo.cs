/*
 * Reads and writes imstask rows through SqlDb, building each statement as text, with strings
 * quoted by SqlDb.Quoted and numbers formatted inline. Plan lines enter through AddRange, whose
 * insert ignore skips any row the table rejects as a duplicate. Key and GetKeys give the
 * productionOrderId$planLineId identity that tells plan lines apart. UpdateCompletedQty and
 * UpdateSubmit then change local state, and DeleteSubmittedBefore removes aged rows that are
 * already submitted. Each method opens its own helper from SqlDb.Create, except AddRange, which
 * reuses one helper for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Com.Common;

namespace Com.Welrivex.Ims.MainForm
{
    /// <summary>
    /// imstask 表访问。字符串值均内联转义；SELECT 列集中在 `SelectColumns`。
    /// </summary>
    internal sealed class ImsTaskRepo
    {
        /// <summary>
        /// These are the submitState values; only SubmitDone rows are locked by UpdateCompletedQty
        /// and removed by DeleteSubmittedBefore.
        /// </summary>
        public const int SubmitNone = 0;
        public const int SubmitDone = 1;

        /// <summary>
        /// These are the submitFailState values, so "succeeded" here means only that the row has no
        /// recorded failure.
        /// </summary>
        public const int SubmitSucceeded = 0;
        public const int SubmitFailed = 1;

        /// <summary>
        /// AddRange also uses this order for its insert, and its value list follows it position by
        /// position across all 39 columns, so adding or moving a column means changing both.
        /// </summary>
        private const string SelectColumns =
            @"id,productionOrderId,planLineId,detailVersion,scheduleDate,
            customerName,projectName,projectRequirement,planCode,productionOrderCode,itemCode,itemName,
            thickness,width1,width2,length,steelCoilA,membraneA,steelCoilB,membraneB,
            centerReinforcementQty,borderReinforcementQty,rockWoolDensity,pipeCount,
            hasMaleGroove,isRockWool,bottomGlassMagnesium,topGlassMagnesium,
            noGlassMagnesium,planQty,completedQty,completedTime,
            submitState,submitFailState,submitTime,submitMessage,submitFailTime,createTime,updateTime";

        /// <summary>
        /// Null parts count as empty, so (null, "7") and ("", "7") both give "$7".
        /// </summary>
        public static string Key(string productionOrderId, string planLineId)
        {
            return (productionOrderId ?? string.Empty) + "$" + (planLineId ?? string.Empty);
        }

        public static string Key(ImsTaskEntity task)
        {
            return Key(task.ProductionOrderId, task.PlanLineId);
        }

        public List<ImsTaskEntity> GetAll()
        {
            return SqlDb.Create().GetList<ImsTaskEntity>(
                "select " + SelectColumns + " from imstask order by scheduleDate, id").ToList();
        }

        /// <summary>
        /// The id is a long, so it is concatenated without quoting; the method returns null when no
        /// row matches.
        /// </summary>
        public ImsTaskEntity GetById(long id)
        {
            return SqlDb.Create().GetList<ImsTaskEntity>(
                "select " + SelectColumns + " from imstask where id = " + id).FirstOrDefault();
        }

        /// <summary>
        /// Only the two key columns are selected, so the other properties of the mapped entities
        /// stay at their defaults; the set compares ordinally, so keys that differ only in letter
        /// case count as distinct.
        /// </summary>
        public HashSet<string> GetKeys()
        {
            IEnumerable<ImsTaskEntity> items = SqlDb.Create().GetList<ImsTaskEntity>(
                "select productionOrderId,planLineId from imstask");
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (ImsTaskEntity task in items) keys.Add(Key(task));
            return keys;
        }

        /// <summary>批量插入新拉取的计划行；本地主键为雪花 ID，直接使用。</summary>
        public int AddRange(IList<ImsTaskEntity> tasks)
        {
            // Null or empty input returns 0 without opening a connection.
            if (tasks == null || tasks.Count == 0) return 0;
            SqlMdHelper helper = SqlDb.Create();
            int added = 0;
            // The batch shares one timestamp, used as updateTime for every row and as createTime
            // for tasks that have none.
            string now = SqlDb.Now;
            for (int index = 0; index < tasks.Count; index++)
            {
                ImsTaskEntity task = tasks[index];
                // Doubles use "0.####", which gives at most four decimals and no trailing zeros:
                // 12.5 becomes "12.5", 1.23456 becomes "1.2346" and 3.0 becomes "3"; the project
                // requirement is cut to 1000 characters.
                string sql = string.Format(
                    "insert ignore into imstask({0}) values ({1})",
                    SelectColumns,
                    string.Join(",", new string[]
                    {
                        task.Id.ToString(),
                        SqlDb.Quoted(task.ProductionOrderId),
                        SqlDb.Quoted(task.PlanLineId),
                        SqlDb.Quoted(task.DetailVersion),
                        SqlDb.Quoted(task.ScheduleDate),
                        SqlDb.Quoted(task.CustomerName),
                        SqlDb.Quoted(task.ProjectName),
                        SqlDb.Quoted(Truncate(task.ProjectRequirement, 1000)),
                        SqlDb.Quoted(task.PlanCode),
                        SqlDb.Quoted(task.ProductionOrderCode),
                        SqlDb.Quoted(task.ItemCode),
                        SqlDb.Quoted(task.ItemName),
                        task.Thickness.ToString("0.####"),
                        task.Width1.ToString("0.####"),
                        task.Width2.ToString("0.####"),
                        task.Length.ToString("0.####"),
                        SqlDb.Quoted(task.SteelCoilA),
                        SqlDb.Quoted(task.MembraneA),
                        SqlDb.Quoted(task.SteelCoilB),
                        SqlDb.Quoted(task.MembraneB),
                        task.CenterReinforcementQty.ToString(),
                        task.BorderReinforcementQty.ToString(),
                        task.RockWoolDensity.ToString("0.####"),
                        task.PipeCount.ToString(),
                        task.HasMaleGroove.ToString(),
                        task.IsRockWool.ToString(),
                        SqlDb.Quoted(task.BottomGlassMagnesium),
                        SqlDb.Quoted(task.TopGlassMagnesium),
                        task.NoGlassMagnesium.ToString(),
                        task.PlanQty.ToString(),
                        task.CompletedQty.ToString(),
                        SqlDb.Quoted(task.CompletedTime ?? string.Empty),
                        task.SubmitState.ToString(),
                        task.SubmitFailState.ToString(),
                        SqlDb.Quoted(task.SubmitTime ?? string.Empty),
                        SqlDb.Quoted(task.SubmitMessage ?? string.Empty),
                        SqlDb.Quoted(task.SubmitFailTime ?? string.Empty),
                        SqlDb.Quoted(string.IsNullOrEmpty(task.CreateTime) ? now : task.CreateTime),
                        SqlDb.Quoted(now)
                    }));
                // An ignored duplicate affects no rows, so added counts only rows actually
                // inserted; the statements run one at a time, so a failure partway keeps the rows
                // inserted before it.
                int rows = helper.ExecuteNonQuery(sql);
                if (rows > 0) added++;
            }
            return added;
        }

        public bool UpdateSubmit(long id, int state, int failState, string submitTime,
            string message, string failTime)
        {
            // All submission columns are overwritten at once; null times become empty strings and
            // the message becomes empty or its first 500 characters. The method returns true only
            // if the driver reports at least one affected row.
            string sql = string.Format(
                "update imstask set submitState = {0}, submitFailState = {1}, submitTime = {2}, "
                + "submitMessage = {3}, submitFailTime = {4}, updateTime = {5} where id = {6}",
                state, failState,
                SqlDb.Quoted(submitTime ?? string.Empty),
                SqlDb.Quoted(Truncate(message, 500)),
                SqlDb.Quoted(failTime ?? string.Empty),
                SqlDb.Quoted(SqlDb.Now), id);
            return SqlDb.Create().ExecuteNonQuery(sql) > 0;
        }

        public bool UpdateCompletedQty(long id, int completedQty)
        {
            // The submitState guard makes a submitted row's quantity read-only, so the call
            // returns false for such a row, just as it does for an unknown id.
            string sql = string.Format(
                "update imstask set completedQty = {0}, updateTime = {1} where id = {2} and submitState <> {3}",
                completedQty, SqlDb.Quoted(SqlDb.Now), id, SubmitDone);
            return SqlDb.Create().ExecuteNonQuery(sql) > 0;
        }

        /// <summary>
        /// 删除「已处理」且拉取日期早于保留天数的记录（基于本地 createTime 的日期部分）。
        /// 仅删已处理的记录，未处理的保留以待提交。
        /// </summary>
        public int DeleteSubmittedBefore(int retentionDays)
        {
            // The date part of createTime is taken before the first space and slashes become
            // dashes for MySQL's date(). The comparison is strict: with retentionDays 15, a row
            // created 16 days ago is deleted and one created exactly 15 days ago is kept. The
            // method returns the number of rows deleted.
            string sql = string.Format(
                @"delete from imstask
                  where submitState = {0}
                    and createTime <> ''
                    and date(replace(substring_index(createTime, ' ', 1), '/', '-'))
                        < date_sub(curdate(), interval {1} day)",
                SubmitDone, retentionDays);
            return SqlDb.Create().ExecuteNonQuery(sql);
        }

        public bool Delete(long id)
        {
            return SqlDb.Create().ExecuteNonQuery("delete from imstask where id = " + id) > 0;
        }

        /// <summary>
        /// Length counts UTF-16 code units; null and empty both give empty text, so a null message
        /// is stored as ''.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }
    }
}
