using SensoryProfileAssessment.Model.Enums;
using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 机构实体，对应数据库表 Organization。
    /// 用于多机构数据隔离。
    /// </summary>
    public class Organization
    {
        /// <summary>系统自动生成的机构ID。10000000 以下保留给超级管理员账号使用。</summary>
        public long OrgId { get; set; }

        /// <summary>机构完整名称。</summary>
        public string OrgName { get; set; }

        /// <summary>机构简称，用于界面展示和机构识别。</summary>
        public string OrgShortName { get; set; }

        /// <summary>授权名额：0 表示不限制；大于 0 表示最多创建 N 个考评记录。</summary>
        public int AuthQuota { get; set; }

        /// <summary>机构联系人姓名。</summary>
        public string ContactName { get; set; }

        /// <summary>机构联系人电话。</summary>
        public string ContactPhone { get; set; }

        /// <summary>机构状态：Enabled 可登录，Disabled 不可登录。</summary>
        public RecordStatus Status { get; set; }

        /// <summary>创建时间。</summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>最后更新时间。</summary>
        public DateTime? UpdatedAt { get; set; }
    }
}
