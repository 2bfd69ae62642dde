using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 儿童感统失调评估-得分计分规则配置。
    /// 对应表：DyspraxiaScoreRuleTemplate
    /// </summary>
    public class DyspraxiaScoreRuleTemplate
    {
        /// <summary>
        /// 主键
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 维度编码：EXEC-PERF-001/EXEC-HAND-001/EXEC-SPEECH-001/SOMA-INT-001/BILAT-INT-001
        /// </summary>
        public string DimensionCode { get; set; }

        /// <summary>
        /// 年龄组：3-4/4-5/5-6/6-7
        /// </summary>
        public string AgeGroup { get; set; }

        /// <summary>
        /// 该分值项
        /// </summary>
        public int ScoreValue { get; set; }

        /// <summary>
        /// 对应分值的计分规则文本
        /// </summary>
        public string RuleText { get; set; }

        /// <summary>
        /// 版本号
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
