/*
 * Data shapes for an alertness assessment: dimensions, questions, intervention template lines,
 * single answers and the stored result. A question points to its dimension by DimensionId and also
 * copies the dimension's code and name; an answer points to its question by both QuestionId and
 * QuestionCode. The result keeps four separate scores, A to D, and a dominant type, with no
 * combined total.
 */
using SensoryProfileAssessment.Model.Enums;
using System;

namespace SensoryProfileAssessment.Model.Entities
{
    public class AlertnessDimension
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string ThresholdType { get; set; }
        public string StrategyType { get; set; }
    }

    public class AlertnessQuestion
    {
        public int Id { get; set; }
        public int DimensionId { get; set; }
        public string DimensionCode { get; set; }
        public string DimensionName { get; set; }
        public string QuestionCode { get; set; }
        public string Content { get; set; }
        public int SortOrder { get; set; }
        public int VersionNo { get; set; }
        public bool IsActive { get; set; }
    }

    public class AlertnessInterventionTemplateItem
    {
        public int TemplateId { get; set; }
        /// <summary>
        /// VersionNo is a string here but an int on AlertnessQuestion, so comparing the two needs a
        /// conversion.
        /// </summary>
        public string VersionNo { get; set; }
        public string DominantType { get; set; }
        public int SortNo { get; set; }
        public string Content { get; set; }
    }

    public class AlertnessAnswerItem
    {
        public int QuestionId { get; set; }
        public string QuestionCode { get; set; }
        public int AnswerValue { get; set; }
    }

    public class AlertnessAssessmentResult : IAssessmentResult
    {
        public long ResultId { get; set; }
        public long EvalId { get; set; }
        public string ChildName { get; set; }
        public int ScoreA { get; set; }
        public int ScoreB { get; set; }
        public int ScoreC { get; set; }
        public int ScoreD { get; set; }
        public string DominantType { get; set; }
        public string DominantTypeName { get; set; }
        public int AgeInMonths { get; set; }
        public string AgeGroup { get; set; }
        public string ThresholdBasis { get; set; }
        public string ThresholdResult { get; set; }
        public string StrategyResult { get; set; }
        public string WarningText { get; set; }
        public string Conclusion { get; set; }
        public bool IsAbnormalData { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        // IAssessmentResult 显式实现
        int? IAssessmentResult.TotalScore => null;
        /// <summary>
        /// Through IAssessmentResult the result exposes no total, because TotalScore returns null;
        /// AgeGroup passes the public property straight through.
        /// </summary>
        string IAssessmentResult.AgeGroup => AgeGroup;
    }
}
