/*
 * Read-side view of a link's current state. It repeats ParentFormLink's counters and visit fields,
 * but replaces the byte Status with two booleans, IsCompleted and IsActive. It also adds Url and
 * QrCodeUrl, which ParentFormLink does not store. It has no token type field.
 */
using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 家长表二维码链接当前状态信息。
    /// </summary>
    public class ParentLinkActiveInfo
    {
        /// <summary>分享链接ID。</summary>
        public long LinkId { get; set; }

        /// <summary>所属评测记录ID。</summary>
        public long EvalId { get; set; }

        /// <summary>链接 token。</summary>
        public string Token { get; set; }

        /// <summary>链接过期时间。</summary>
        public DateTime ExpireAt { get; set; }

        /// <summary>最大提交次数。</summary>
        public int MaxSubmitCount { get; set; }

        /// <summary>已提交次数。</summary>
        public int SubmittedCount { get; set; }

        /// <summary>访问次数。</summary>
        public int AccessCount { get; set; }

        /// <summary>最后访问时间。</summary>
        public DateTime? LastAccessAt { get; set; }

        /// <summary>最后访问IP。</summary>
        public string LastAccessIp { get; set; }

        /// <summary>是否已完成提交。</summary>
        public bool IsCompleted { get; set; }

        /// <summary>链接是否有效。</summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Timestamps copied from the link row; UpdatedAt may be null.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>链接地址。</summary>
        public string Url { get; set; }

        /// <summary>二维码地址。</summary>
        public string QrCodeUrl { get; set; }
    }
}
