namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 儿童感统失调评估-单项作答。
    /// </summary>
    public class DyspraxiaAssessmentAnswerItem
    {
        /// <summary>
        /// 模块编码
        /// </summary>
        public string ModuleCode { get; set; }

        /// <summary>
        /// 得分
        /// </summary>
        public int Score { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
    }
}
