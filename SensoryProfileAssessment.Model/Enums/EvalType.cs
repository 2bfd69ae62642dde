namespace SensoryProfileAssessment.Model.Enums
{
    /// <summary>
    /// 评估问卷类型枚举
    /// </summary>
    public enum EvalType
    {
        /// <summary>感官调整评估</summary>
        AlertnessAssessment = 1,
        /// <summary>调节障碍量表</summary>
        RegulationDisorderAssessment = 2,
        /// <summary>辨别障碍量表</summary>
        DiscriminationDisorderAssessment = 3,
        /// <summary>姿势障碍量表</summary>
        PostureDisorderAssessment = 4,
        /// <summary>行为障碍量表</summary>
        PraxisDisorderAssessment = 5
    }
}
