using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉处理对身体姿势功能评估-维度模板配置。
    /// 对应表：PostureDimensionTemplate
    /// </summary>
    public class PostureDimensionTemplate
    {
        /// <summary>
        /// 主键
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 维度编码：EMT-002/PE-003/PS-004/SF-005/BRS_EO_007/BRS_EC_008/BRD_010/BRR_012/OM-053等
        /// </summary>
        public string DimensionCode { get; set; }

        /// <summary>
        /// 维度名称
        /// </summary>
        public string DimensionName { get; set; }

        /// <summary>
        /// 是否计时项，是/否
        /// </summary>
        public bool IsTimed { get; set; }

        /// <summary>
        /// 评估方式文本
        /// </summary>
        public string EvalMethod { get; set; }

        /// <summary>
        /// 展示顺序
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// 模板版本号
        /// </summary>
        public int VersionNo { get; set; }

        /// <summary>
        /// 是否启用：1启用，0停用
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
