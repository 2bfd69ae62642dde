using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉处理对身体姿势功能评估-计时型评分规则。
    /// 对应表：PostureScoreRuleTimed
    /// </summary>
    public class PostureScoreRuleTimed
    {
        /// <summary>
        /// 主键
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 维度编码：BR-009
        /// </summary>
        public string DimensionCode { get; set; }

        /// <summary>
        /// 年龄组：4-5/5-6/6-7
        /// </summary>
        public string AgeGroup { get; set; }

        /// <summary>
        /// 分值：1正常/2轻度失调/3重度/4超重度
        /// </summary>
        public int ScoreValue { get; set; }

        /// <summary>
        /// 最小秒数
        /// </summary>
        public decimal MinSeconds { get; set; }

        /// <summary>
        /// 最大秒数，可空
        /// </summary>
        public decimal? MaxSeconds { get; set; }

        /// <summary>
        /// MinInclusive and MaxInclusive set whether each boundary second counts. For example, with
        /// Min 10 and Max 20, both inclusive, 20.0 matches; if Max is exclusive, 20.0 belongs to
        /// the next band. A null MaxSeconds means the band has no upper limit.
        /// </summary>
        public bool MinInclusive { get; set; }
        public bool MaxInclusive { get; set; }

        /// <summary>
        /// 阈值单位
        /// </summary>
        public string ThresholdUnit { get; set; }

        /// <summary>
        /// 对应秒数规则文本
        /// </summary>
        public string RuleText { get; set; }

        /// <summary>
        /// Rows are picked by DimensionCode, AgeGroup and an active version; the bands should not
        /// overlap, or one duration could match two scores.
        /// </summary>
        public int VersionNo { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
