using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 儿童感统失调评估-维度模板配置。
    /// </summary>
    public class DyspraxiaDimensionTemplate
    {
        /// <summary>
        /// 主键
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 维度编码
        /// </summary>
        public string DimensionCode { get; set; }

        /// <summary>
        /// 维度名称
        /// </summary>
        public string DimensionName { get; set; }

        /// <summary>
        /// 展示顺序
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// 模板版本号
        /// </summary>
        public int VersionNo { get; set; }

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? UpdatedAt { get; set; }
    }
}
