using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉辨别能力测评最终结果。
    /// 对应表：SensoryDiscriminationResult
    /// </summary>
    public class SensoryDiscriminationAssessmentResult : IAssessmentResult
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
        /// 触觉区分维度分 T1
        /// </summary>
        public int ScoreT1 { get; set; }

        /// <summary>
        /// 触觉区分维度分 T2
        /// </summary>
        public int ScoreT2 { get; set; }

        /// <summary>
        /// 触觉区分维度分 T3
        /// </summary>
        public int ScoreT3 { get; set; }

        /// <summary>
        /// 触觉区分维度分 T4
        /// </summary>
        public int ScoreT4 { get; set; }

        /// <summary>
        /// 触觉区分维度分 T5
        /// </summary>
        public int ScoreT5 { get; set; }

        /// <summary>
        /// 视知觉区分维度分 V1
        /// </summary>
        public int ScoreV1 { get; set; }

        /// <summary>
        /// 视知觉区分维度分 V2
        /// </summary>
        public int ScoreV2 { get; set; }

        /// <summary>
        /// 视知觉区分维度分 V3
        /// </summary>
        public int ScoreV3 { get; set; }

        /// <summary>
        /// 视知觉区分维度分 V4
        /// </summary>
        public int ScoreV4 { get; set; }

        /// <summary>
        /// 视知觉区分维度分 V5
        /// </summary>
        public int ScoreV5 { get; set; }

        /// <summary>
        /// 触前庭区分维度分 P1
        /// </summary>
        public int ScoreP1 { get; set; }

        /// <summary>
        /// 触前庭区分维度分 P2
        /// </summary>
        public int ScoreP2 { get; set; }

        /// <summary>
        /// 触前庭区分维度分 P3
        /// </summary>
        public int ScoreP3 { get; set; }

        /// <summary>
        /// 触前庭区分维度分 P4
        /// </summary>
        public int ScoreP4 { get; set; }

        /// <summary>
        /// 触前庭区分维度分 P5
        /// </summary>
        public int ScoreP5 { get; set; }

        /// <summary>
        /// 触觉子量表总分
        /// </summary>
        public int ScoreTS { get; set; }

        /// <summary>
        /// 视知觉子量表总分
        /// </summary>
        public int ScoreVS { get; set; }

        /// <summary>
        /// 触前庭子量表总分
        /// </summary>
        public int ScorePS { get; set; }

        /// <summary>
        /// 触觉子量表等级
        /// </summary>
        public string LevelTS { get; set; }

        /// <summary>
        /// 视知觉子量表等级
        /// </summary>
        public string LevelVS { get; set; }

        /// <summary>
        /// 触前庭子量表等级
        /// </summary>
        public string LevelPS { get; set; }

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
        /// 高风险维度集合
        /// </summary>
        public string HighRiskFlags { get; set; }

        /// <summary>
        /// 视觉代偿模式集合
        /// </summary>
        public string VisualCompensationFlags { get; set; }

        /// <summary>
        /// 是否短评异常/SDDS
        /// </summary>
        public bool SddsFlag { get; set; }

        /// <summary>
        /// 是否存在唤醒干预风险
        /// </summary>
        public bool ArousalInterferenceFlag { get; set; }

        /// <summary>
        /// 预警文本
        /// </summary>
        public string WarningText { get; set; }

        /// <summary>
        /// 结论文本
        /// </summary>
        public string Conclusion { get; set; }

        /// <summary>
        /// TotalScore is null through the interface because this result is three subscale totals,
        /// TS, VS and PS, not a single score.
        /// </summary>
        int? IAssessmentResult.TotalScore => null;
        /// <summary>
        /// AgeGroup is passed through unchanged; AgeInMonths is stored separately and is the value
        /// used for norm matching.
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
