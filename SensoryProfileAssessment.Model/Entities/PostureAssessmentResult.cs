using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉处理对身体姿势功能评估最终结果。
    /// 对应表：PostureAssessmentResult
    /// </summary>
    public class PostureAssessmentResult : IAssessmentResult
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
        /// 年龄，单位：岁
        /// </summary>
        public int AgeYears { get; set; }

        /// <summary>
        /// 平衡反应评分，固定1-5
        /// </summary>
        public int ScoreEMT { get; set; }

        /// <summary>
        /// 平衡获得评分，按：平衡获得得分 / 平衡反应评分
        /// </summary>
        public decimal ScorePE { get; set; }

        /// <summary>
        /// 姿势控制评分，固定1-5
        /// </summary>
        public int ScorePS { get; set; }

        /// <summary>
        /// 动作功能合计评分，按：姿势控制评分 + 平衡获得评分
        /// </summary>
        public decimal ScoreSF { get; set; }

        /// <summary>
        /// 双侧动作评分，固定1-5
        /// </summary>
        public int ScoreBR { get; set; }

        /// <summary>
        /// 姿势与运动评分，固定1-5
        /// </summary>
        public int ScoreOM { get; set; }

        /// <summary>
        /// 睁眼平衡单项评分，为空表示直接判声明性重度失调
        /// </summary>
        public int? ScoreBRS_EO { get; set; }

        /// <summary>
        /// 闭眼平衡单项评分，为空表示直接判声明性重度失调
        /// </summary>
        public int? ScoreBRS_EC { get; set; }

        /// <summary>
        /// 双侧分离单项评分
        /// </summary>
        public int? ScoreBRD { get; set; }

        /// <summary>
        /// 双侧协调单项评分
        /// </summary>
        public int? ScoreBRR { get; set; }

        /// <summary>
        /// 平衡反应等级
        /// </summary>
        public string LevelEMT { get; set; }

        /// <summary>
        /// 平衡获得等级
        /// </summary>
        public string LevelPE { get; set; }

        /// <summary>
        /// 姿势控制等级
        /// </summary>
        public string LevelPS { get; set; }

        /// <summary>
        /// 功能性（动作功能）等级
        /// </summary>
        public string LevelSF { get; set; }

        /// <summary>
        /// 双侧失调等级
        /// </summary>
        public string LevelBR { get; set; }

        /// <summary>
        /// 姿势与运动总等级
        /// </summary>
        public string LevelOM { get; set; }

        /// <summary>
        /// 睁眼平衡单项等级
        /// </summary>
        public string LevelBRS_EO { get; set; }

        /// <summary>
        /// 闭眼平衡单项等级
        /// </summary>
        public string LevelBRS_EC { get; set; }

        /// <summary>
        /// 双侧分离单项等级
        /// </summary>
        public string LevelBRD { get; set; }

        /// <summary>
        /// 双侧协调单项等级
        /// </summary>
        public string LevelBRR { get; set; }

        /// <summary>
        /// 总分(用于结果展示)：姿势与运动总分 + 双侧失调总分
        /// </summary>
        public decimal TotalScore { get; set; }

        /// <summary>
        /// 总和(用于图形报表：双侧失调总分 + 功能性总分)
        /// </summary>
        public decimal TotalSum { get; set; }

        /// <summary>
        /// The interface total is TotalSum, not TotalScore, rounded half away from zero: 12.5
        /// becomes 13, and 12.4 becomes 12. This can differ from the TotalScore shown on screen.
        /// </summary>
        int? IAssessmentResult.TotalScore => (int)Math.Round(TotalSum, MidpointRounding.AwayFromZero);
        /// <summary>
        /// The age group passed through the interface is whole years as text, for example "5", not
        /// a range like "5-6" as in the other results. Code that matches age group strings must
        /// allow for this difference.
        /// </summary>
        string IAssessmentResult.AgeGroup => AgeYears.ToString();

        /// <summary>
        /// 总体失调等级
        /// </summary>
        public string OverallLevel { get; set; }

        /// <summary>
        /// 代偿模式汇总，多个标识可使用分号或逗号分隔
        /// </summary>
        public string CompensationFlags { get; set; }

        /// <summary>
        /// 结论文本
        /// </summary>
        public string Conclusion { get; set; }

        /// <summary>
        /// 干预建议文本
        /// </summary>
        public string InterventionAdvice { get; set; }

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
