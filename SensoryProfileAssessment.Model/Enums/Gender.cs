namespace SensoryProfileAssessment.Model.Enums
{
    /// <summary>
    /// 性别枚举
    /// </summary>
    public enum Gender : byte
    {
        /// <summary>男</summary>
        Male = 1,
        /// <summary>女</summary>
        Female = 2
    }
}
