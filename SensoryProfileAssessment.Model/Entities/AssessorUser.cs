/*
 * Account entity that holds all three roles in one row, with per-action permission flags, a
 * lifetime evaluation count and lockout state. IsLocked is computed, not stored. It is true only
 * while LockedUntil holds a time later than DateTime.Now, so a lock ends by itself once the clock
 * passes it, and no write is needed to clear it. Because the check uses local time, LockedUntil
 * must be stored in local time for the comparison to hold.
 */
using SensoryProfileAssessment.Model.Enums;
using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 考评用户实体，对应数据库表 AssessorUser。
    /// 统一承载超级管理员、机构管理员、考评员三类账号。
    /// </summary>
    public class AssessorUser
    {
        /// <summary>系统自动生成的用户ID。</summary>
        public long UserId { get; set; }

        /// <summary>所属机构ID。SuperAdmin 可为 0。</summary>
        public long OrgId { get; set; }

        /// <summary>所属机构名称。仅用于界面展示，不作为权限来源。</summary>
        public string OrgName { get; set; }

        /// <summary>真实姓名。</summary>
        public string RealName { get; set; }

        /// <summary>登录手机号。</summary>
        public string Mobile { get; set; }

        /// <summary>密码哈希，不明文保存。</summary>
        public string PasswordHash { get; set; }

        /// <summary>密码盐值，用于防止相同密码生成相同哈希。</summary>
        public string PasswordSalt { get; set; }

        /// <summary>角色编码：SuperAdmin / OrgAdmin / Assessor。</summary>
        public UserRole RoleCode { get; set; }

        /// <summary>账号状态：Enabled 正常，Disabled 禁用。</summary>
        public RecordStatus Status { get; set; }

        /// <summary>是否允许新建评测记录。</summary>
        public bool CanCreateEval { get; set; }

        /// <summary>是否允许修改评测记录。</summary>
        public bool CanEditEval { get; set; }

        /// <summary>是否允许删除评测记录。</summary>
        public bool CanDeleteEval { get; set; }

        /// <summary>是否允许查看评测结果。</summary>
        public bool CanViewResult { get; set; }

        /// <summary>是否允许导出报告。</summary>
        public bool CanExportReport { get; set; }

        /// <summary>是否允许发送家长表二维码链接。</summary>
        public bool CanCreateParentLink { get; set; }

        /// <summary>历史评测总数。用户删除后仍保留总数用于授权名额统计。</summary>
        public int EvalTotalCount { get; set; }

        /// <summary>连续登录失败次数。达到阈值后锁定账号。</summary>
        public int FailedLoginCount { get; set; }

        /// <summary>锁定截止时间。为空表示未锁定。</summary>
        public DateTime? LockedUntil { get; set; }

        /// <summary>
        /// UpdatedAt is nullable, unlike CreatedAt, so a row can exist with no update time set.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>账号是否正在锁定中。</summary>
        public bool IsLocked => LockedUntil.HasValue && LockedUntil.Value > DateTime.Now;
    }
}
