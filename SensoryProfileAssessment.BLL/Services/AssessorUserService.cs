/*
 * Manages assessor accounts with role-scoped permissions. CanManage gates every change: a super
 * admin may act on any user, an org admin only on Assessors in the same organization, and all
 * other roles on none. On create and update, an org admin's entity is forced into their
 * organization and the Assessor role. Each password set or reset is hashed with a newly generated
 * salt, and mobile numbers must be unique across users.
 */
using System;
using System.Collections.Generic;
using SensoryProfileAssessment.DAL.Repositories;
using SensoryProfileAssessment.Model.Entities;
using SensoryProfileAssessment.Model.Enums;

namespace SensoryProfileAssessment.BLL.Services
{
    public class AssessorUserService
    {
        private readonly AssessorUserRepository _repository = new AssessorUserRepository();

        /// <summary>
        /// A missing user context yields an empty list rather than an error. The super admin flag
        /// is passed to the repository together with the organization id.
        /// </summary>
        public List<AssessorUser> GetList(CurrentUserContext currentUser)
        {
            if (currentUser == null)
            {
                return new List<AssessorUser>();
            }

            return _repository.GetByOrg(currentUser.OrgId, currentUser.IsSuperAdmin);
        }

        public OperationResult<long> Create(CurrentUserContext currentUser, AssessorUser entity, string plainPassword)
        {
            // The check runs on the submitted entity, so an org admin passes only if the entity
            // already names their organization and the Assessor role. A null entity is refused
            // here.
            if (!CanManage(currentUser, entity))
            {
                return OperationResult<long>.Fail("当前角色无权新增该人员。");
            }

            if (currentUser != null && currentUser.IsOrgAdmin)
            {
                entity.OrgId = currentUser.OrgId;
                entity.RoleCode = UserRole.Assessor;
            }

            if (entity == null || string.IsNullOrWhiteSpace(entity.RealName) || string.IsNullOrWhiteSpace(entity.Mobile))
            {
                return OperationResult<long>.Fail("姓名和手机号为必填项。");
            }

            // Uniqueness is checked on the trimmed mobile; 0 is passed because a new record has no
            // id of its own to exclude.
            if (_repository.ExistsMobile(entity.Mobile.Trim(), 0))
            {
                return OperationResult<long>.Fail("手机号已存在。");
            }

            // The password is checked only after the name, mobile and uniqueness checks pass.
            if (!PasswordPolicy.IsValid(plainPassword))
            {
                return OperationResult<long>.Fail(PasswordPolicy.BuildRequirementMessage("登录密码"));
            }

            entity.Mobile = entity.Mobile.Trim();
            entity.RealName = entity.RealName.Trim();
            // An unspecified status (0, the enum default Disabled) defaults to Enabled.
            entity.Status = entity.Status == RecordStatus.Disabled ? RecordStatus.Enabled : entity.Status;
            var salt = PasswordHasher.GenerateSalt();
            entity.PasswordSalt = salt;
            entity.PasswordHash = PasswordHasher.Hash(plainPassword, salt);
            // The id returned by the repository is passed back to the caller as the result.
            var id = _repository.Insert(entity);
            return OperationResult<long>.Ok(id);
        }

        public OperationResult Update(CurrentUserContext currentUser, AssessorUser entity)
        {
            // The stored record is checked as well as the incoming entity, so an org admin cannot
            // overwrite another organization's user or an admin by submitting its id.
            if (!CanManage(currentUser, entity)
                || (entity.UserId > 0 && !CanManage(currentUser, _repository.GetById(entity.UserId))))
            {
                return OperationResult.Fail("当前角色无权编辑该人员。");
            }

            // This runs only after both the submitted entity and the stored record have passed the
            // permission check.
            if (currentUser != null && currentUser.IsOrgAdmin)
            {
                entity.OrgId = currentUser.OrgId;
                entity.RoleCode = UserRole.Assessor;
            }

            if (entity == null || entity.UserId <= 0)
            {
                return OperationResult.Fail("人员参数错误。");
            }

            if (string.IsNullOrWhiteSpace(entity.RealName) || string.IsNullOrWhiteSpace(entity.Mobile))
            {
                return OperationResult.Fail("姓名和手机号为必填项。");
            }

            // Passing the user's own id lets a user keep their current mobile without tripping the
            // duplicate check.
            if (_repository.ExistsMobile(entity.Mobile.Trim(), entity.UserId))
            {
                return OperationResult.Fail("手机号已存在。");
            }

            var rows = _repository.Update(entity);
            // Zero affected rows, for example when the id no longer exists, is reported as a
            // failure.
            return rows > 0 ? OperationResult.Ok() : OperationResult.Fail("人员更新失败。");
        }

        public OperationResult Delete(CurrentUserContext currentUser, long userId)
        {
            // Permission is judged on the stored record; an unknown id gives null, which CanManage
            // refuses.
            var target = _repository.GetById(userId);
            if (!CanManage(currentUser, target))
            {
                return OperationResult.Fail("当前角色无权删除该人员。");
            }

            var rows = _repository.Delete(userId);
            return rows > 0 ? OperationResult.Ok() : OperationResult.Fail("人员删除失败。");
        }

        public OperationResult ResetPassword(CurrentUserContext currentUser, long userId, string newPassword)
        {
            var target = _repository.GetById(userId);
            if (!CanManage(currentUser, target))
            {
                return OperationResult.Fail("当前角色无权重置该人员密码。");
            }

            if (!PasswordPolicy.IsValid(newPassword))
            {
                return OperationResult.Fail(PasswordPolicy.BuildRequirementMessage("密码"));
            }

            var salt = PasswordHasher.GenerateSalt();
            var hash = PasswordHasher.Hash(newPassword, salt);
            // The hash and salt are saved together, since a hash is only valid with the salt it
            // was made with.
            var rows = _repository.UpdatePassword(userId, hash, salt);
            return rows > 0 ? OperationResult.Ok() : OperationResult.Fail("密码重置失败。");
        }

        public OperationResult Unlock(CurrentUserContext currentUser, long userId)
        {
            var target = _repository.GetById(userId);
            if (!CanManage(currentUser, target))
            {
                return OperationResult.Fail("当前角色无权解锁该账号。");
            }

            // The affected row count is not checked, so success is reported once the permission
            // check passes.
            _repository.Unlock(userId);
            return OperationResult.Ok("账号已解锁。");
        }

        /// <summary>
        /// Returns false when either side is null. Any role that is neither super admin nor org
        /// admin is refused.
        /// </summary>
        private static bool CanManage(CurrentUserContext currentUser, AssessorUser target)
        {
            if (currentUser == null || target == null)
            {
                return false;
            }

            if (currentUser.IsSuperAdmin)
            {
                return true;
            }

            return currentUser.IsOrgAdmin
                && target.OrgId == currentUser.OrgId
                && target.RoleCode == UserRole.Assessor;
        }
    }
}
