/*
 * One answer, linked to its question by both QuestionId and QuestionCode, with an integer value.
 */
namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉调节能力测评-单题作答。
    /// </summary>
    public class SensoryRegulationAnswerItem
    {
        public int QuestionId { get; set; }
        public string QuestionCode { get; set; }
        public int AnswerValue { get; set; }
    }
}
