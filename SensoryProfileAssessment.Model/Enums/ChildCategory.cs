namespace SensoryProfileAssessment.Model.Enums
{
    /// <summary>
    /// 儿童类别枚举
    /// </summary>
    public enum ChildCategory
    {
        /// <summary>孤独症谱系障碍</summary>
        Autism = 1,
        /// <summary>智力障碍</summary>
        Intelligence = 2,
        /// <summary>听力障碍</summary>
        Hearing = 3,
        /// <summary>语言发育迟缓</summary>
        LanguageDelay = 4,
        /// <summary>学习障碍</summary>
        LearningDisability = 5,
        /// <summary>感统失调</summary>
        SensoryDisorder = 6,
        /// <summary>其他</summary>
        Other = 7
    }
}
