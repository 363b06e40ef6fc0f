/*
 * Holds one imstask row: the schedule fields copied from an IMS plan line, plus local completion
 * and submission state. ImsTaskRepo maps query columns onto these properties by name and builds
 * each insert from them in a fixed column order. All times are kept as text.
 */
namespace Com.Welrivex.Ims.MainForm
{
    /// <summary>
    /// 轮询获取的 IMS 生产单计划（一个生产单 line），以及本地维护的状态。
    /// 对应 imstask 表。
    /// </summary>
    internal class ImsTaskEntity
    {
        /// <summary>
        /// Written as-is on insert and used to address the row in GetById, the update methods and
        /// Delete.
        /// </summary>
        public long Id { get; set; }

        // ---- 拉取得到的计划数据（拉取时插入，重复插入被忽略） ----
        public string ProductionOrderId { get; set; }
        /// <summary>
        /// Together with ProductionOrderId this forms ImsTaskRepo.Key, so "A" and "1" give "A$1".
        /// </summary>
        public string PlanLineId { get; set; }
        public string DetailVersion { get; set; }
        public string ScheduleDate { get; set; }

        public string CustomerName { get; set; }
        public string ProjectName { get; set; }
        public string ProjectRequirement { get; set; }
        public string PlanCode { get; set; }
        public string ProductionOrderCode { get; set; }

        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public double Thickness { get; set; }
        public double Width1 { get; set; }
        public double Width2 { get; set; }
        public double Length { get; set; }

        public string SteelCoilA { get; set; }
        public string MembraneA { get; set; }
        public string SteelCoilB { get; set; }
        public string MembraneB { get; set; }

        public int CenterReinforcementQty { get; set; }
        public int BorderReinforcementQty { get; set; }
        public double RockWoolDensity { get; set; }
        public int PipeCount { get; set; }
        public int HasMaleGroove { get; set; }
        public int IsRockWool { get; set; }

        public string BottomGlassMagnesium { get; set; }
        public string TopGlassMagnesium { get; set; }
        public int NoGlassMagnesium { get; set; }

        public int PlanQty { get; set; }

        // ---- 本地维护 ----
        public int CompletedQty { get; set; }
        /// <summary>
        /// Null time fields are written as empty strings on insert.
        /// </summary>
        public string CompletedTime { get; set; }

        // 0 未处理 / 1 已处理
        public int SubmitState { get; set; }
        // 0 未失败 / 1 已失败
        public int SubmitFailState { get; set; }
        public string SubmitTime { get; set; }
        public string SubmitMessage { get; set; }
        public string SubmitFailTime { get; set; }

        /// <summary>
        /// If this is empty at insert, it is filled with the insert time; DeleteSubmittedBefore
        /// reads its date part to age the row, and it never deletes rows whose value is still
        /// empty.
        /// </summary>
        public string CreateTime { get; set; }
        public string UpdateTime { get; set; }
    }
}
