/*
 * Plain settings record for one grid column, serialized with Newtonsoft.Json under lowercase keys;
 * the order of these records in a list gives the column order.
 */
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.MainForm
{
    /// <summary>
    /// 一列数据表格的本地配置：标识用于与字段对齐（永不改动），名称/宽度/是否显示可编辑。
    /// 列的先后顺序即配置顺序。
    /// </summary>
    internal sealed class GridColumnConfig
    {
        /// <summary>列宽允许的最小值。</summary>
        public const int MinWidth = 20;

        /// <summary>列宽允许的最大值。</summary>
        public const int MaxWidth = 1000;

        [JsonProperty("identifier")]
        public string Identifier { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Not range-checked here; GridColumnConfigForm rejects values outside MinWidth..MaxWidth.
        /// </summary>
        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("visible")]
        public bool Visible { get; set; }
    }
}
