using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 干预模板 - 对应数据库表 AssessmentInterventionTemplate
    /// </summary>
    public class InterventionTemplate
    {
        /// <summary>模板ID</summary>
        public long TemplateId { get; set; }

        /// <summary>
        /// 测评类型：
        /// Auditory：听觉处理评测
        /// Tactile：触觉处理评测
        /// Visual：视觉处理评测
        /// Vestibular：前庭觉与本体觉评测
        /// Alertness：觉醒与适应评测
        /// Postural：身体姿势评测
        /// ProprioceptionDyspraxia：本体感与运动企划障碍评测
        /// </summary>
        public string AssessmentType { get; set; }

        /// <summary>
        /// 问题程度：
        /// Normal：正常
        /// Mild：轻度偏离
        /// Severe：重度失调
        /// </summary>
        public string SeverityLevel { get; set; }

        /// <summary>
        /// 年龄组
        /// </summary>
        public string AgeGroup { get; set; }

        /// <summary>
        /// 维度编码：
        /// Auditory
        /// Tactile
        /// Visual
        /// Vestibular
        /// Alertness
        /// Postural
        /// ProprioceptionDyspraxia
        /// </summary>
        public string DimensionCode { get; set; }

        /// <summary>
        /// TemplateTitle and TemplateContent are the text shown for one match of AssessmentType,
        /// SeverityLevel, AgeGroup and DimensionCode.
        /// </summary>
        public string TemplateTitle { get; set; }
        public string TemplateContent { get; set; }

        /// <summary>
        /// VersionNo together with IsActive lets older template versions be kept in the table while
        /// only the active ones are chosen.
        /// </summary>
        public int VersionNo { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
