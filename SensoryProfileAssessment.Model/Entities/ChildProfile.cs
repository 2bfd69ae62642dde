/*
 * Child record scoped to one organisation by OrgId, with OrgName kept only for display. BirthDate
 * is the input for age and norm-group matching. Gender and CategoryCode are enums rather than free
 * text.
 */
using SensoryProfileAssessment.Model.Enums;
using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 被评儿童档案实体，对应数据库表 ChildProfile。
    /// 同一机构内按姓名和出生日期识别为同一儿童。
    /// </summary>
    public class ChildProfile
    {
        /// <summary>系统自动生成的儿童ID。</summary>
        public long ChildId { get; set; }

        /// <summary>所属机构ID。</summary>
        public long OrgId { get; set; }

        /// <summary>所属机构名称。仅用于界面展示。</summary>
        public string OrgName { get; set; }

        /// <summary>是否已入训：0未入训，1已入训。</summary>
        public bool IsInTraining { get; set; }

        /// <summary>儿童姓名。</summary>
        public string ChildName { get; set; }

        /// <summary>性别：Male / Female。</summary>
        public Gender Gender { get; set; }

        /// <summary>出生日期。用于计算年龄和匹配常模组。</summary>
        public DateTime BirthDate { get; set; }

        /// <summary>儿童分类：普通、听力障碍、视力障碍、孤独症、ADHD 等。</summary>
        public ChildCategory CategoryCode { get; set; }

        /// <summary>家长或监护人姓名。</summary>
        public string ContactName { get; set; }

        /// <summary>家长或监护人联系电话。</summary>
        public string ContactPhone { get; set; }

        /// <summary>备注。</summary>
        public string Remark { get; set; }

        /// <summary>
        /// CreatedBy is a non-nullable user id, so an instance that was never assigned holds 0
        /// rather than null.
        /// </summary>
        public long CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
