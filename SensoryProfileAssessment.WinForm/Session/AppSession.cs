using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.WinForm.Session
{
    /// <summary>
    /// 当前登录会话：登录成功后保存用户上下文，退出登录时清空。
    /// </summary>
    public static class AppSession
    {
        /// <summary>
        /// Null before sign-in and after sign-out; the workbench reads it with no null check.
        /// </summary>
        public static CurrentUserContext CurrentUser { get; set; }
    }
}
