namespace SensoryProfileAssessment.Model.Enums
{
    /// <summary>
    /// 用户角色枚举
    /// </summary>
    public enum UserRole
    {
        /// <summary>超级管理员</summary>
        SuperAdmin = 1,
        /// <summary>机构管理员</summary>
        OrgAdmin = 2,
        /// <summary>评估员</summary>
        Assessor = 3
    }
}
