using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感觉处理对身体姿势功能评估-IEP触发模板配置。
    /// 对应表：PostureIepTriggerTemplate
    /// </summary>
    public class PostureIepTriggerTemplate
    {
        /// <summary>
        /// 主键
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 触发规则：STR_PE_LEVEL1/ST_BALANCE_ACHIEVE_LEVEL2_3/SS_CONTROL_LEVEL1
        /// </summary>
        public string TriggerKey { get; set; }

        /// <summary>
        /// IEP文本
        /// </summary>
        public string IepText { get; set; }

        /// <summary>
        /// 是否必填：N/Y
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// 模板版本号
        /// </summary>
        public int VersionNo { get; set; }

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? UpdatedAt { get; set; }
    }
}
