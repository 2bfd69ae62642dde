/*
 * Manages organizations. Listing, creating, editing and deleting are limited to super admins,
 * while GetVisibleOrganizations serves every signed-in user. Create and Update trim the name and
 * check uniqueness through ExistsByName. They pass 0 when creating and the organization's own id
 * when updating, so that record is not counted as its own duplicate. Role failures and invalid
 * input return failure results rather than throwing.
 */
namespace SensoryProfileAssessment.BLL.Services
{
    using System.Collections.Generic;
    using SensoryProfileAssessment.DAL.Repositories;
    using SensoryProfileAssessment.Model.Entities;
    using SensoryProfileAssessment.Model.Enums;

    /// <summary>
    /// 机构业务服务。
    /// </summary>
    public class OrganizationService
    {
        private readonly OrganizationRepository _repository = new OrganizationRepository();

        /// <summary>
        /// 获取机构列表。
        /// </summary>
        public List<Organization> GetAll(CurrentUserContext currentUser)
        {
            // Callers who are not super admins get an empty list rather than an error.
            if (currentUser == null || !currentUser.IsSuperAdmin)
            {
                return new List<Organization>();
            }

            return _repository.GetAll();
        }

        /// <summary>
        /// 获取当前用户有权限查看的机构列表（超级管理员看全部，机构账号仅看本机构）。
        /// </summary>
        public List<Organization> GetVisibleOrganizations(CurrentUserContext currentUser)
        {
            if (currentUser == null)
            {
                return new List<Organization>();
            }

            if (currentUser.IsSuperAdmin)
            {
                return _repository.GetAll();
            }

            // Non-super users see at most their own organization. An OrgId that no longer resolves
            // gives an empty list.
            Organization own = _repository.GetById(currentUser.OrgId);

            if (own == null)
            {
                return new List<Organization>();
            }

            return new List<Organization> { own };
        }

        /// <summary>
        /// 新增机构。
        /// </summary>
        public OperationResult<long> Create(CurrentUserContext currentUser, Organization entity)
        {
            if (currentUser == null || !currentUser.IsSuperAdmin)
            {
                return OperationResult<long>.Fail("仅超级管理员可创建机构。");
            }

            if (entity == null || string.IsNullOrWhiteSpace(entity.OrgName))
            {
                return OperationResult<long>.Fail("机构名称不能为空。");
            }

            // A quota of zero is accepted here, although evaluation creation refuses organizations
            // whose quota is zero or less.
            if (entity.AuthQuota < 0)
            {
                return OperationResult<long>.Fail("授权数不能小于 0。");
            }

            // Uniqueness is checked on the trimmed name, so " A " conflicts with an existing "A".
            if (_repository.ExistsByName(entity.OrgName.Trim(), 0))
            {
                return OperationResult<long>.Fail("机构名称已存在。");
            }

            entity.OrgName = entity.OrgName.Trim();
            // A Disabled status is turned into Enabled, so a new organization cannot start
            // disabled. Any other status is kept.
            entity.Status = entity.Status == RecordStatus.Disabled ? RecordStatus.Enabled : entity.Status;
            long id = _repository.Insert(entity);
            return OperationResult<long>.Ok(id);
        }

        /// <summary>
        /// 编辑机构。
        /// </summary>
        public OperationResult Update(CurrentUserContext currentUser, Organization entity)
        {
            if (currentUser == null || !currentUser.IsSuperAdmin)
            {
                return OperationResult.Fail("仅超级管理员可编辑机构。");
            }

            if (entity == null || entity.OrgId <= 0)
            {
                return OperationResult.Fail("机构参数错误。");
            }

            if (string.IsNullOrWhiteSpace(entity.OrgName))
            {
                return OperationResult.Fail("机构名称不能为空。");
            }

            if (entity.AuthQuota < 0)
            {
                return OperationResult.Fail("授权数不能小于 0。");
            }

            // Passing the organization's own id lets it keep its current name.
            if (_repository.ExistsByName(entity.OrgName.Trim(), entity.OrgId))
            {
                return OperationResult.Fail("机构名称已存在。");
            }

            entity.OrgName = entity.OrgName.Trim();
            // Zero affected rows is reported as failure.
            if (_repository.Update(entity) <= 0)
            {
                return OperationResult.Fail("机构更新失败。");
            }

            return OperationResult.Ok("操作成功");
        }

        /// <summary>
        /// 删除机构。
        /// </summary>
        public OperationResult Delete(CurrentUserContext currentUser, long orgId)
        {
            if (currentUser == null || !currentUser.IsSuperAdmin)
            {
                return OperationResult.Fail("仅超级管理员可删除机构。");
            }

            if (orgId <= 0)
            {
                return OperationResult.Fail("机构编号错误。");
            }

            // Zero affected rows, for example an id that does not exist, is reported as failure.
            if (_repository.Delete(orgId) <= 0)
            {
                return OperationResult.Fail("机构删除失败。");
            }

            return OperationResult.Ok("操作成功");
        }
    }
}
