using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉调节能力测评最终结果。
    /// 对应表：SensoryRegulationResult
    /// </summary>
    public class SensoryRegulationAssessmentResult : IAssessmentResult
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
        /// 维度A单项1得分
        /// </summary>
        public int ScoreA1 { get; set; }

        /// <summary>
        /// 维度A单项2得分
        /// </summary>
        public int ScoreA2 { get; set; }

        /// <summary>
        /// 维度B单项1得分
        /// </summary>
        public int ScoreB1 { get; set; }

        /// <summary>
        /// 维度B单项2得分
        /// </summary>
        public int ScoreB2 { get; set; }

        /// <summary>
        /// 维度C得分
        /// </summary>
        public int ScoreC1 { get; set; }

        /// <summary>
        /// 维度A单项1等级
        /// </summary>
        public string LevelA1 { get; set; }

        /// <summary>
        /// 维度A单项2等级
        /// </summary>
        public string LevelA2 { get; set; }

        /// <summary>
        /// 维度B单项1等级
        /// </summary>
        public string LevelB1 { get; set; }

        /// <summary>
        /// 维度B单项2等级
        /// </summary>
        public string LevelB2 { get; set; }

        /// <summary>
        /// 维度C等级
        /// </summary>
        public string LevelC1 { get; set; }

        /// <summary>
        /// 主导模式
        /// </summary>
        public string DominantType { get; set; }

        /// <summary>
        /// 主导模式名称
        /// </summary>
        public string DominantTypeName { get; set; }

        /// <summary>
        /// 年龄，用于常模匹配
        /// </summary>
        public int AgeInMonths { get; set; }

        /// <summary>
        /// 年龄组
        /// </summary>
        public string AgeGroup { get; set; }

        /// <summary>
        /// 阈值判定依据
        /// </summary>
        public string ThresholdBasis { get; set; }

        /// <summary>
        /// 总体分层
        /// </summary>
        public string OverallLevel { get; set; }

        /// <summary>
        /// 预警文本
        /// </summary>
        public string WarningText { get; set; }

        /// <summary>
        /// 结论文本
        /// </summary>
        public string Conclusion { get; set; }

        /// <summary>
        /// TotalScore is null through the interface: the result is five item scores with levels and
        /// a dominant type, and no total is stored.
        /// </summary>
        int? IAssessmentResult.TotalScore => null;
        /// <summary>
        /// AgeGroup comes from the stored field; AgeInMonths is the value the documented norm
        /// matching uses.
        /// </summary>
        string IAssessmentResult.AgeGroup => AgeGroup;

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
