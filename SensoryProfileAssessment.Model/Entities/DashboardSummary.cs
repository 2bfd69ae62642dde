namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 工作台展示实体。
    /// 用于登录成功后首页顶部区域展示当前机构、授权名额、评测次数和个人权限。
    /// </summary>
    public class DashboardSummary
    {
        /// <summary>
        /// 当前登录机构名称。
        /// </summary>
        public string OrgName { get; set; }

        /// <summary>
        /// 当前机构授权名额。
        /// 从机构档案 Organization 中读取。
        /// </summary>
        public int AuthQuota { get; set; }

        /// <summary>
        /// 当前机构已完成评测次数。
        /// 统计机构下所有未被删除的评测记录。
        /// </summary>
        public int OrgEvalCount { get; set; }

        /// <summary>
        /// 当前登录考评员已评次数。
        /// 只统计当前用户自己的记录，不显示隐私姓名。
        /// </summary>
        public int UserEvalCount { get; set; }

        /// <summary>
        /// 个人权限文本。
        /// 例如：新建、修改、删除、查看结果、导出报告、发送家长表。
        /// </summary>
        public string PermissionText { get; set; }

        /// <summary>
        /// 当前登录用户姓名。
        /// SuperAdmin：超级管理员。
        /// OrgAdmin：机构管理员。
        /// Assessor：考评员。
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 当前登录用户角色文本。
        /// 用于工作台展示当前账号属于超级管理员、机构管理员还是考评员。
        /// </summary>
        public string RoleText { get; set; }
    }
}
