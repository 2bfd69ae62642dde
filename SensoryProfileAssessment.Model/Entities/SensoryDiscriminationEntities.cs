/*
 * Answer and question shapes for the sensory discrimination test. An answer links to its question
 * by QuestionId and ItemCode, and adds an ObserveMode string beside the integer AnswerValue.
 */
namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉辨别能力测评-单题作答。
    /// </summary>
    public class SensoryDiscriminationAnswerItem
    {
        public int QuestionId { get; set; }
        public string ItemCode { get; set; }
        public string ObserveMode { get; set; }
        public int AnswerValue { get; set; }
    }

    /// <summary>
    /// 感觉辨别能力测评-题目。
    /// </summary>
    public class SensoryDiscriminationQuestion
    {
        /// <summary>
        /// A question carries both its dimension's code and name, plus its own item code and name.
        /// </summary>
        public int QuestionId { get; set; }
        public string DimensionCode { get; set; }
        public string DimensionName { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string Content { get; set; }
        public int SortOrder { get; set; }
        public int VersionNo { get; set; }
        public bool IsActive { get; set; }
    }
}
