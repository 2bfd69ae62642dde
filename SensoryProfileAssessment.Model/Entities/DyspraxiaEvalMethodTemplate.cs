using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 儿童感统失调评估-评估方式模板配置。
    /// 对应表：DyspraxiaEvalMethodTemplate
    /// </summary>
    public class DyspraxiaEvalMethodTemplate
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
        /// 评估方式文本
        /// </summary>
        public string EvalMethod { get; set; }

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
