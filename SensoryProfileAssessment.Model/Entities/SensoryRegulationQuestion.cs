using System;

namespace SensoryProfileAssessment.Model.Entities
{
    /// <summary>
    /// 感官调整/觉醒度题目模型
    /// </summary>
    public class SensoryRegulationQuestion
    {
        /// <summary>题目 ID</summary>
        public int QuestionId { get; set; }

        /// <summary>关联量表类型 ID</summary>
        public int TypeId { get; set; }

        /// <summary>量表类型编码</summary>
        public string TypeCode { get; set; }

        /// <summary>量表类型名称</summary>
        public string TypeName { get; set; }

        /// <summary>感觉系统维度：AROUSAL / VESTIBULAR / MOTOR_PLANNING</summary>
        public string SenseSystem { get; set; }

        /// <summary>评估模式：两极 / 行为模式</summary>
        public string PatternType { get; set; }

        /// <summary>题目编号（如 A1, A3, B5 等）</summary>
        public string QuestionCode { get; set; }

        /// <summary>题目内容</summary>
        public string Content { get; set; }

        /// <summary>评估角度标记</summary>
        public string EvalAngle { get; set; }

        /// <summary>排序号</summary>
        public int SortOrder { get; set; }

        /// <summary>版本号</summary>
        public int VersionNo { get; set; }

        /// <summary>是否启用</summary>
        public bool IsActive { get; set; }
    }
}
