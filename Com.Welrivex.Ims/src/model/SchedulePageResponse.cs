/*
 * Defines the JSON shapes for a paged schedule-detail response, its individual schedule records,
 * and a token response, all mapped through Newtonsoft.Json property attributes. The paging result
 * wraps a list of schedule records. The members marked JsonIgnore are computed on each read from
 * the deserialized fields and are never written back to JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Com.Welrivex.Ims.model
{
    /// <summary>
    /// 排期明细分页响应 (V1.0.1)
    /// </summary>
    public class SchedulePageResult
    {
        [JsonProperty("snapshotId")]
        public string SnapshotId { get; set; }

        [JsonProperty("snapshotTime")]
        public string SnapshotTime { get; set; }

        [JsonProperty("expiresAt")]
        public string ExpiresAt { get; set; }

        [JsonProperty("beginDate")]
        public string BeginDate { get; set; }

        [JsonProperty("endDate")]
        public string EndDate { get; set; }

        /// <summary>
        /// Non-nullable paging counters become 0 or false when their key is missing from the JSON,
        /// so a missing value cannot be told apart from a real zero.
        /// </summary>
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("pageNo")]
        public int PageNo { get; set; }

        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("pages")]
        public int Pages { get; set; }

        [JsonProperty("hasNext")]
        public bool HasNext { get; set; }

        /// <summary>
        /// Nullable, so a missing or null next page number stays null rather than turning into page
        /// 0.
        /// </summary>
        [JsonProperty("nextPageNo")]
        public int? NextPageNo { get; set; }

        [JsonProperty("records")]
        public List<ScheduleRecord> Records { get; set; }

        /// <summary>
        /// Builds a new empty list on every read while Records is null, so items added to that list
        /// are not stored in Records.
        /// </summary>
        [JsonIgnore]
        public List<ScheduleRecord> RecordsOrEmpty =>
            Records ?? new List<ScheduleRecord>();
    }

    /// <summary>
    /// 单条排期明细 (V1.0.1)
    /// planLineId + productionOrderId 构成联合主键
    /// </summary>
    public class ScheduleRecord
    {
        // ---- 联合主键 ----
        [JsonProperty("planLineId")]
        public string PlanLineId { get; set; }

        [JsonProperty("productionOrderId")]
        public string ProductionOrderId { get; set; }

        [JsonProperty("detailVersion")]
        public string DetailVersion { get; set; }

        // ---- 排单信息 ----
        [JsonProperty("scheduleDate")]
        public string ScheduleDate { get; set; }

        [JsonProperty("workcenterName")]
        public string WorkcenterName { get; set; }

        // ---- 客户/项目 ----
        [JsonProperty("customerName")]
        public string CustomerName { get; set; }

        [JsonProperty("projectName")]
        public string ProjectName { get; set; }

        // ---- 编号 ----
        [JsonProperty("planCode")]
        public string PlanCode { get; set; }

        [JsonProperty("productionOrderCode")]
        public string ProductionOrderCode { get; set; }

        [JsonProperty("projectRequirement")]
        public string ProjectRequirement { get; set; }

        [JsonProperty("planDescription")]
        public string PlanDescription { get; set; }

        // ---- 产品规格（中控生产配方参数）----
        [JsonProperty("itemCode")]
        public string ItemCode { get; set; }

        [JsonProperty("itemName")]
        public string ItemName { get; set; }

        /// <summary>
        /// These dimensions are nullable so that an absent value stays null instead of 0;
        /// MissingProductionFields relies on that difference.
        /// </summary>
        [JsonProperty("thickness")]
        public double? Thickness { get; set; }

        [JsonProperty("width1")]
        public double? Width1 { get; set; }

        [JsonProperty("width2")]
        public double? Width2 { get; set; }

        [JsonProperty("length")]
        public double? Length { get; set; }

        // ---- 面板配置 ----
        [JsonProperty("steelCoilA")]
        public string SteelCoilA { get; set; }

        [JsonProperty("membraneA")]
        public string MembraneA { get; set; }

        [JsonProperty("steelCoilB")]
        public string SteelCoilB { get; set; }

        [JsonProperty("membraneB")]
        public string MembraneB { get; set; }

        // ---- 钢边 ----
        [JsonProperty("reinforcementText")]
        public string ReinforcementText { get; set; }

        [JsonProperty("centerReinforcementQty")]
        public int? CenterReinforcementQty { get; set; }

        [JsonProperty("borderReinforcementQty")]
        public int? BorderReinforcementQty { get; set; }

        // ---- 芯材槽位 ----
        [JsonProperty("hasMaleGroove")]
        public bool? HasMaleGroove { get; set; }

        // ---- 岩棉 ----
        [JsonProperty("isRockWool")]
        public bool? IsRockWool { get; set; }

        [JsonProperty("rockWoolDensity")]
        public double? RockWoolDensity { get; set; }

        [JsonProperty("pipeCount")]
        public int? PipeCount { get; set; }

        // ---- 玻镁 ----
        [JsonProperty("bottomGlassMagnesium")]
        public string BottomGlassMagnesium { get; set; }

        [JsonProperty("topGlassMagnesium")]
        public string TopGlassMagnesium { get; set; }

        [JsonProperty("noGlassMagnesium")]
        public bool? NoGlassMagnesium { get; set; }

        // ---- 余量与状态 ----
        [JsonProperty("remainingQty")]
        public int? RemainingQty { get; set; }

        [JsonProperty("updatedAt")]
        public string UpdatedAt { get; set; }

        /// <summary>复合键：{生产订单id}${计划行id}</summary>
        [JsonIgnore]
        public string Key =>
            $"{ProductionOrderId ?? string.Empty}${PlanLineId ?? string.Empty}";

        /// <summary>
        /// 检查必填配方字段是否缺失，返回缺失字段名列表（空列表表示完整）
        /// </summary>
        [JsonIgnore]
        public List<string> MissingProductionFields
        {
            // Each read builds a new list, checking fields in a fixed order. Width2, the membranes
            // and the rock wool fields are not checked.
            get
            {
                var missing = new List<string>();
                if (Thickness == null) missing.Add("成品厚度(thickness)");
                if (Width1 == null) missing.Add("宽度1(width1)");
                if (Length == null) missing.Add("长度(length)");
                // The steel coil checks use IsNullOrEmpty, so an empty string counts as missing.
                // The glass magnesium strings below are compared only to null, so an empty string
                // there counts as present.
                if (string.IsNullOrEmpty(SteelCoilA)) missing.Add("上面板材质(steelCoilA)");
                if (string.IsNullOrEmpty(SteelCoilB)) missing.Add("下面板材质(steelCoilB)");
                if (HasMaleGroove == null) missing.Add("是否有公槽(hasMaleGroove)");
                if (BottomGlassMagnesium == null) missing.Add("底玻镁(bottomGlassMagnesium)");
                if (TopGlassMagnesium == null) missing.Add("面玻镁(topGlassMagnesium)");
                if (NoGlassMagnesium == null) missing.Add("是否无玻镁(noGlassMagnesium)");
                // For example, a record whose Thickness is null and whose SteelCoilB is "" returns
                // two names: the thickness entry first, then the lower panel entry.
                return missing;
            }
        }
    }

    /// <summary>
    /// Token 认证响应 (V1.0)
    /// </summary>
    public class TokenResult
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// Mapped from the snake_case key "expires_in", unlike the camelCase keys used elsewhere in
        /// this file. A missing key leaves the value at 0.
        /// </summary>
        [JsonProperty("expires_in")]
        public long ExpiresIn { get; set; }
    }
}
