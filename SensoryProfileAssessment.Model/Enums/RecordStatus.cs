namespace SensoryProfileAssessment.Model.Enums
{
    /// <summary>
    /// 记录状态枚举（对应 tinyint: 0/1）
    /// </summary>
    public enum RecordStatus : byte
    {
        /// <summary>禁用/离职</summary>
        Disabled = 0,
        /// <summary>正常/在职</summary>
        Enabled = 1
    }
}
