namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 评估结果接口
    /// </summary>
    public interface IAssessmentResult
    {
        /// <summary>儿童姓名</summary>
        string ChildName { get; }

        /// <summary>评估记录 ID</summary>
        long EvalId { get; }

        /// <summary>总分</summary>
        int? TotalScore { get; }

        /// <summary>评估结论</summary>
        string Conclusion { get; }

        /// <summary>年龄段描述</summary>
        string AgeGroup { get; }
    }
}
