using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 家长表二维码链接生成结果。
    /// </summary>
    public class ParentLinkCreateResult
    {
        /// <summary>分享链接ID。</summary>
        public long LinkId { get; set; }

        /// <summary>链接 token。</summary>
        public string Token { get; set; }

        /// <summary>链接地址。</summary>
        public string Url { get; set; }

        /// <summary>二维码地址。</summary>
        public string QrCodeUrl { get; set; }

        /// <summary>链接过期时间。</summary>
        public DateTime ExpireAt { get; set; }

        /// <summary>最大提交次数。</summary>
        public int MaxSubmitCount { get; set; }

        /// <summary>已提交次数。</summary>
        public int SubmittedCount { get; set; }
    }
}
