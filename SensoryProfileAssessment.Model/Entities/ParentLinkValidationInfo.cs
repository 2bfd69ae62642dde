using SensoryProfileAssessment.Model.Enums;
using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 家长表二维码链接验证结果。
    /// </summary>
    public class ParentLinkValidationInfo
    {
        /// <summary>
        /// 评测记录ID
        /// </summary>
        public long EvalId { get; set; }

        /// <summary>
        /// 评测类型：SensoryDiscrimination 或 SensoryRegulation
        /// </summary>
        public EvalType EvalType { get; set; }

        /// <summary>
        /// 儿童姓名
        /// </summary>
        public string ChildName { get; set; }

        /// <summary>
        /// 表单类型：Sensory、Identification、Initial
        /// </summary>
        public string FormType { get; set; }

        /// <summary>
        /// 链接过期时间
        /// </summary>
        public DateTime ExpireAt { get; set; }

        /// <summary>
        /// 剩余提交次数
        /// </summary>
        public int RemainingSubmitCount { get; set; }

        /// <summary>
        /// 链接状态：Valid、Submitted、Expired、Disabled
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 错误码：Valid、NotFound、Expired、Submitted、Disabled、TypeMismatch
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// 用户友好提示信息
        /// </summary>
        public string Message { get; set; }
    }
}
