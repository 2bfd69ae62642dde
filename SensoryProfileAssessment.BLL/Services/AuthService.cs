/*
 * Authenticates users by mobile and password and lets a logged-in user change their own password.
 * Login runs a fixed chain of checks (empty input, unknown account, active lock, disabled account,
 * disabled organization, then hash comparison), and every exit writes an AUTH log entry through
 * WriteLoginLog. A wrong password goes through the repository's failure counter. A success resets
 * that counter and returns a CurrentUserContext built from the stored user's role and evaluation
 * permission flags. ChangePassword verifies the old password with the stored salt, stores a new
 * salt and hash, resets the failure counter and logs the change.
 */
using System;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;

namespace SensoryProfileAssessment.BLL.Services
{
    public class AuthService
    {
        /// <summary>
        /// These limits are handed to the repository on every wrong password and are also formatted
        /// into the user-facing messages, so the text always matches the rule being applied.
        /// </summary>
        private const int MaxFailedAttempts = 5;
        private const int LockMinutes = 30;

        private readonly AssessorUserRepository _userRepository = new AssessorUserRepository();
        private readonly OrganizationRepository _orgRepository = new OrganizationRepository();
        private readonly OperationLogRepository _logRepository = new OperationLogRepository();

        public OperationResult<CurrentUserContext> Login(string mobile, string plainPassword)
        {
            if (string.IsNullOrWhiteSpace(mobile) || string.IsNullOrWhiteSpace(plainPassword))
            {
                // No account has been identified yet, so the user and organization ids are logged
                // as null.
                WriteLoginLog(null, null, "FAIL", "手机号或密码为空");
                return OperationResult<CurrentUserContext>.Fail("手机号和密码不能为空。");
            }

            // The trimmed mobile is used both for the lookup and for the log detail, so
            // surrounding spaces typed by the user do not cause a miss.
            var user = _userRepository.GetByMobile(mobile.Trim());
            if (user == null)
            {
                WriteLoginLog(null, null, "FAIL", "账号不存在: " + mobile.Trim());
                return OperationResult<CurrentUserContext>.Fail("账号不存在。\n请联系管理员创建账号。");
            }

            // Remaining minutes are rounded up, so 10 seconds left is reported as 1 minute.
            if (user.IsLocked)
            {
                // The difference is taken against local DateTime.Now, so LockedUntil must be
                // stored in local time for the minute count to be right.
                var minutesLeft = (int)Math.Ceiling((user.LockedUntil.Value - DateTime.Now).TotalMinutes);
                WriteLoginLog(user.UserId, user.OrgId, "FAIL", string.Format("账号已锁定，剩余 {0} 分钟", minutesLeft));
                return OperationResult<CurrentUserContext>.Fail(
                    string.Format("账号已因多次密码错误被锁定，请 {0} 分钟后再试。\n如需立即解锁请联系管理员。", minutesLeft));
            }

            // Lock, disabled account and disabled organization are all checked before the
            // password, so none of these failures counts as a wrong attempt.
            if (user.Status != Model.Enums.RecordStatus.Enabled)
            {
                WriteLoginLog(user.UserId, user.OrgId, "FAIL", "账号禁用");
                return OperationResult<CurrentUserContext>.Fail("账号已禁用，请联系管理员。");
            }

            var organization = _orgRepository.GetById(user.OrgId);
            if (organization == null || organization.Status != Model.Enums.RecordStatus.Enabled)
            {
                WriteLoginLog(user.UserId, user.OrgId, "FAIL", "机构禁用");
                return OperationResult<CurrentUserContext>.Fail("所属机构已禁用，请联系平台管理员。");
            }

            // The supplied password is rehashed with the salt saved on this user, and the result
            // is compared as an exact string with the stored hash.
            var hash = PasswordHasher.Hash(plainPassword, user.PasswordSalt);
            if (hash != user.PasswordHash)
            {
                // The repository increments the counter and applies the 30-minute lock at 5
                // failures; the user is reread to learn the new state.
                _userRepository.IncrementFailedLogin(user.UserId, MaxFailedAttempts, LockMinutes);

                // The user is reread by the same trimmed mobile, so the counter and lock state
                // come from the record the repository just changed.
                var updated = _userRepository.GetByMobile(mobile.Trim());
                if (updated != null && updated.IsLocked)
                {
                    WriteLoginLog(user.UserId, user.OrgId, "FAIL",
                        string.Format("密码错误达 {0} 次，账号已锁定 {1} 分钟", MaxFailedAttempts, LockMinutes));
                    return OperationResult<CurrentUserContext>.Fail(
                        string.Format("密码错误次数过多，账号已锁定 {0} 分钟。\n如需立即解锁请联系管理员。", LockMinutes));
                }

                // If the reread fails, remaining becomes 0 rather than overstating the attempts
                // left. Example: count 3 leaves 5 - 3 = 2.
                var remaining = MaxFailedAttempts - (updated?.FailedLoginCount ?? MaxFailedAttempts);
                WriteLoginLog(user.UserId, user.OrgId, "FAIL",
                    string.Format("密码错误，剩余尝试次数 {0}", remaining));
                return OperationResult<CurrentUserContext>.Fail(
                    string.Format("密码错误。还可尝试 {0} 次，超过后账号将被锁定 {1} 分钟。", remaining, LockMinutes));
            }

            // 登录成功，重置失败计数
            _userRepository.ResetFailedLogin(user.UserId);
            WriteLoginLog(user.UserId, user.OrgId, "SUCCESS", "登录成功");

            // Role and permission flags are copied from the record at login time; the context
            // holds these values as they were when the user signed in.
            var context = new CurrentUserContext
            {
                UserId = user.UserId,
                OrgId = user.OrgId,
                RealName = user.RealName,
                Mobile = user.Mobile,
                Role = user.RoleCode,
                CanCreateEval = user.CanCreateEval,
                CanEditEval = user.CanEditEval,
                CanDeleteEval = user.CanDeleteEval,
                CanViewResult = user.CanViewResult,
                CanExportReport = user.CanExportReport,
                CanCreateParentLink = user.CanCreateParentLink
            };

            return OperationResult<CurrentUserContext>.Ok(context, "登录成功");
        }

        /// <summary>
        /// The new password is checked against the policy before the old one is verified.
        /// </summary>
        public OperationResult ChangePassword(CurrentUserContext currentUser, string oldPassword, string newPassword)
        {
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return OperationResult.Fail("当前未登录。\n请重新登录后再试。");
            }

            if (string.IsNullOrWhiteSpace(oldPassword) || string.IsNullOrWhiteSpace(newPassword))
            {
                return OperationResult.Fail("原密码和新密码不能为空。");
            }

            if (!PasswordPolicy.IsValid(newPassword))
            {
                return OperationResult.Fail(PasswordPolicy.BuildRequirementMessage("新密码"));
            }

            var user = _userRepository.GetById(currentUser.UserId);
            if (user == null)
            {
                return OperationResult.Fail("当前账号不存在。\n请重新登录。");
            }

            // A wrong old password here is only reported, and the failed-login counter and lock
            // are left untouched.
            var oldHash = PasswordHasher.Hash(oldPassword, user.PasswordSalt);
            if (oldHash != user.PasswordHash)
            {
                return OperationResult.Fail("原密码不正确。");
            }

            // A fresh salt is generated on every change, so setting the same password again still
            // yields a different stored hash.
            var newSalt = PasswordHasher.GenerateSalt();
            var newHash = PasswordHasher.Hash(newPassword, newSalt);
            var rows = _userRepository.UpdatePassword(user.UserId, newHash, newSalt);
            // When no row is updated, the method returns before the counter reset and the log
            // entry, so neither happens for a failed change.
            if (rows <= 0)
            {
                return OperationResult.Fail("密码修改失败。");
            }

            // 重置失败计数
            _userRepository.ResetFailedLogin(user.UserId);

            // This entry uses CHANGE_PASSWORD as its action, whereas login entries use FAIL or
            // SUCCESS as the action and put the reason in the detail.
            _logRepository.Insert(user.UserId, user.OrgId, "AUTH", "CHANGE_PASSWORD", null, "用户主动修改密码", null);
            return OperationResult.Ok("密码修改成功。下次登录请使用新密码。");
        }

        /// <summary>
        /// Every login entry shares the AUTH category. The null arguments leave the repository's
        /// other two fields empty for these records.
        /// </summary>
        private void WriteLoginLog(long? userId, long? orgId, string actionName, string detail)
        {
            _logRepository.Insert(userId, orgId, "AUTH", actionName, null, detail, null);
        }
    }
}
