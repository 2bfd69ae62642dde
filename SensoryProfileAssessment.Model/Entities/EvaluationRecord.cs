/*
 * One evaluation session that ties an organisation, a child, an assessor and a manager together by
 * id, and copies their names for display only. EvalType, an enum, selects the kind of assessment.
 * The result entities point back to this row through EvalId. EntryStatus and InputSource are free
 * strings rather than enums, so their allowed values are not enforced here.
 */
using SensoryProfileAssessment.Model.Enums;
using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 基础评测记录实体，对应数据库表 Evaluation。
    /// 作用：记录一次评测的统一主流程信息，是所有业务评测结果和干预方案的主表。
    /// </summary>
    public class EvaluationRecord
    {
        /// <summary>系统自动生成的评测记录ID。</summary>
        public long EvalId { get; set; }

        /// <summary>评测机构ID。</summary>
        public long OrgId { get; set; }

        /// <summary>评测机构名称，仅用于界面展示。</summary>
        public string OrgName { get; set; }

        /// <summary>被评儿童ID。</summary>
        public long ChildId { get; set; }

        /// <summary>被评儿童姓名，仅用于界面展示。</summary>
        public string ChildName { get; set; }

        /// <summary>儿童出生日期，仅用于界面展示和年龄判断。</summary>
        public DateTime ChildBirthDate { get; set; }

        /// <summary>评测类型：敏感调节 / 综合评定 等。</summary>
        public EvalType EvalType { get; set; }

        /// <summary>评测开始时间 / 录入时间。</summary>
        public DateTime EvalTime { get; set; }

        /// <summary>录入或主评考评员用户ID。</summary>
        public long AssessorUserId { get; set; }

        /// <summary>录入或主评考评员姓名，仅用于界面展示。</summary>
        public string AssessorUserName { get; set; }

        /// <summary>机构管理员用户ID。</summary>
        public long ManagerUserId { get; set; }

        /// <summary>机构管理员姓名，仅用于界面展示。</summary>
        public string ManagerUserName { get; set; }

        /// <summary>录入状态。</summary>
        public string EntryStatus { get; set; }

        /// <summary>输入来源。</summary>
        public string InputSource { get; set; }

        /// <summary>备注。</summary>
        public string Remark { get; set; }

        /// <summary>
        /// CreatedAt is always set, while UpdatedAt may stay null on a record that has never been
        /// changed.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
