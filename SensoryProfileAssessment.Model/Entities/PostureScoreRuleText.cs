using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉处理对身体姿势功能评估-文本型评分规则。
    /// 对应表：PostureScoreRuleText
    /// </summary>
    public class PostureScoreRuleText
    {
        /// <summary>
        /// 主键
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 维度编码：EMT-002/PE-003/PS-004/SF-005/BR-009/OM-053
        /// </summary>
        public string DimensionCode { get; set; }

        /// <summary>
        /// 分值
        /// </summary>
        public int ScoreValue { get; set; }

        /// <summary>
        /// 对应得分规则文本
        /// </summary>
        public string RuleText { get; set; }

        /// <summary>
        /// 模板版本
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
