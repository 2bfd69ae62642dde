/*
 * Share link for a parent form, tied to one evaluation through EvalId and found by its Token. It
 * counts submissions against MaxSubmitCount and records visits in AccessCount, LastAccessAt and
 * LastAccessIp. Status is a raw byte, not an enum. Nothing in this class enforces the expiry time
 * or the submit limit; it only stores the values to compare.
 */
using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 家长表单链接实体，对应数据库表 ParentFormLink。
    /// 作用：保存家长表二维码链接的 token、类型、有效期、提交次数和访问记录。
    /// </summary>
    public class ParentFormLink
    {
        /// <summary>系统自动生成的分享链接ID。</summary>
        public long LinkId { get; set; }

        /// <summary>所属评测记录ID。</summary>
        public long EvalId { get; set; }

        /// <summary>该链接对应的唯一 token，用于生成二维码链接。</summary>
        public string Token { get; set; }

        /// <summary>表单类型：Sensory=感觉分享表，Identification=诊断鉴定表，Initial=普通初评家长表。</summary>
        public string FormType { get; set; }

        /// <summary>链接过期时间。</summary>
        public DateTime ExpireAt { get; set; }

        /// <summary>最大提交次数。默认 1 次，即一次链接生成最多提交 1 次。</summary>
        public int MaxSubmitCount { get; set; }

        /// <summary>已提交次数。达到最大次数后链接将失效。</summary>
        public int SubmittedCount { get; set; }

        /// <summary>访问次数。每次打开链接都可能自动增加。</summary>
        public int AccessCount { get; set; }

        /// <summary>最后访问时间。</summary>
        public DateTime? LastAccessAt { get; set; }

        /// <summary>最后访问IP。</summary>
        public string LastAccessIp { get; set; }

        /// <summary>链接状态：1=有效/已分享，0=未生成/已失效/已停用。</summary>
        public byte Status { get; set; }

        /// <summary>创建人用户ID。</summary>
        public long CreatedBy { get; set; }

        /// <summary>
        /// UpdatedAt is nullable, unlike CreatedAt.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

    }
}
