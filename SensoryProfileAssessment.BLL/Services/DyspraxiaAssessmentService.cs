namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// 动作运用障碍评估服务。DyspraxiaTemplateService 在模板变更后调用 InvalidateTemplateCache。
    /// </summary>
    public class DyspraxiaAssessmentService
    {
        /// <summary>
        /// 本程序尚无动作运用评估的模板缓存，模板每次使用时直接读取数据库，故无需清理任何内容。
        /// </summary>
        public static void InvalidateTemplateCache()
        {
        }
    }
}
