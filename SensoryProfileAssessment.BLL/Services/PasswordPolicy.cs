/*
 * Minimum-length rule for login passwords, together with the matching error text for a named
 * field.
 */
namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// 登录密码规则：至少 8 位。
    /// </summary>
    public static class PasswordPolicy
    {
        public const int MinLength = 8;

        public static bool IsValid(string password)
        {
            // Null or empty fails, and so does a 7-character password; length counts UTF-16 chars,
            // not bytes.
            return !string.IsNullOrEmpty(password) && password.Length >= MinLength;
        }

        public static string BuildRequirementMessage(string fieldName)
        {
            return string.Format("{0}长度至少 {1} 位。", fieldName, MinLength);
        }
    }
}
