using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 儿童感统失调评估最终结果。
    /// 对应表：DyspraxiaAssessmentResult
    /// </summary>
    public class DyspraxiaAssessmentResult : IAssessmentResult
    {
        /// <summary>
        /// 结果主键
        /// </summary>
        public long ResultId { get; set; }

        /// <summary>
        /// 评测记录ID
        /// </summary>
        public long EvalId { get; set; }

        /// <summary>
        /// 儿童姓名
        /// </summary>
        public string ChildName { get; set; }

        /// <summary>
        /// 年龄组：3-4/4-5/5-6/6-7
        /// </summary>
        public string AgeGroup { get; set; }

        /// <summary>
        /// 主观能量动态评分，固定0-12
        /// </summary>
        public int ScoreIdeation { get; set; }

        /// <summary>
        /// 运动计划与稳定性评分，固定0-7
        /// </summary>
        public int ScorePlanning { get; set; }

        /// <summary>
        /// 精细操作与表达评分，固定0-18
        /// </summary>
        public int ScoreExecution { get; set; }

        /// <summary>
        /// 主客能量动态交互评分，固定0-18
        /// </summary>
        public int ScoreSomato { get; set; }

        /// <summary>
        /// 左右脑配合与协调评分，固定0-10
        /// </summary>
        public int ScoreBilateral { get; set; }

        /// <summary>
        /// 五项总分，由五个维度原始得分直接求和
        /// </summary>
        public int TotalScore { get; set; }

        /// <summary>
        /// The interface total is the same five-dimension sum, never null for this result type.
        /// </summary>
        int? IAssessmentResult.TotalScore => TotalScore;

        /// <summary>
        /// 总分风险等级
        /// </summary>
        public string OverallLevel { get; set; }

        /// <summary>
        /// 失调类型
        /// </summary>
        public string DisorderTypes { get; set; }

        /// <summary>
        /// 是否触发复合失调风险
        /// </summary>
        public bool CompositeFlag { get; set; }

        /// <summary>
        /// 预警文本
        /// </summary>
        public string WarningText { get; set; }

        /// <summary>
        /// 结论文本
        /// </summary>
        public string Conclusion { get; set; }

        /// <summary>
        /// 干预模板版本
        /// </summary>
        public string InterventionTemplateVersion { get; set; }

        /// <summary>
        /// 干预方案快照
        /// </summary>
        public string InterventionPlanSnapshot { get; set; }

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
