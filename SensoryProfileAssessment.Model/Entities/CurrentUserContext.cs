using SensoryProfileAssessment.Model.Enums;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 当前登录用户上下文。
    /// 登录成功后由 BLL 构建，主窗体通过它控制菜单显示和按钮权限。
    /// </summary>
    public class CurrentUserContext
    {
        /// <summary>当前登录用户ID。</summary>
        public long UserId { get; set; }

        /// <summary>当前用户机构ID。超级管理员可为 0。</summary>
        public long OrgId { get; set; }

        /// <summary>当前用户姓名。</summary>
        public string RealName { get; set; }

        /// <summary>当前用户手机号。</summary>
        public string Mobile { get; set; }

        /// <summary>当前用户角色。</summary>
        public UserRole Role { get; set; }

        /// <summary>当前用户是否允许新建评测记录。</summary>
        public bool CanCreateEval { get; set; }

        /// <summary>当前用户是否允许修改评测记录。</summary>
        public bool CanEditEval { get; set; }

        /// <summary>当前用户是否允许删除评测记录。</summary>
        public bool CanDeleteEval { get; set; }

        /// <summary>当前用户是否允许查看评测结果。</summary>
        public bool CanViewResult { get; set; }

        /// <summary>当前用户是否允许导出报告。</summary>
        public bool CanExportReport { get; set; }

        /// <summary>当前用户是否允许发送家长表二维码链接。</summary>
        public bool CanCreateParentLink { get; set; }

        /// <summary>是否为超级管理员。</summary>
        public bool IsSuperAdmin => Role == UserRole.SuperAdmin;

        /// <summary>是否为机构管理员。</summary>
        public bool IsOrgAdmin => Role == UserRole.OrgAdmin;

        /// <summary>是否拥有新建评测权限。</summary>
        public bool HasCreateEvalPermission => IsSuperAdmin || CanCreateEval;

        /// <summary>是否拥有修改评测权限。</summary>
        public bool HasEditEvalPermission => IsSuperAdmin || CanEditEval;

        /// <summary>是否拥有删除评测权限。</summary>
        public bool HasDeleteEvalPermission => IsSuperAdmin || CanDeleteEval;

        /// <summary>是否拥有查看评测结果权限。</summary>
        public bool HasViewResultPermission => IsSuperAdmin || CanViewResult;

        /// <summary>是否拥有导出报告权限。</summary>
        public bool HasExportReportPermission => IsSuperAdmin || CanExportReport;

        /// <summary>是否拥有发送家长表二维码链接权限。</summary>
        public bool HasCreateParentLinkPermission => IsSuperAdmin || CanCreateParentLink;
    }
}
